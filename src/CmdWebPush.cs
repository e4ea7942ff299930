/*
 * Runs a polling loop that delivers web push notifications for mail, calendar, board and approval
 * events that are held in SQL Server tables. Once a second the loop decides which kinds are due.
 * Each due kind loads its pending list, walks the cached subscription set, checks the user's
 * notify rule, and queues send jobs on the thread pool: one per mail recipient, or one per pending
 * calendar, board or approval item. The handled rows are then removed or updated. A send job
 * either pushes in-process through Notifier or pipes the request to a child mc7wps.exe, as chosen
 * by Mcsp.WebPushCallSenderProcess. Jobs share the server key pair, the static running-job counter
 * and the subscription refresh marker; DeleteSubscription resets that marker so the next reload
 * drops removed subscriptions.
 */
using mc7webpush.Notify;
using mc7webpush.StgBase;
using log4net;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace mc7webpush
{
    class CmdWebPush
    {
        /// <summary>
        /// Seconds CallMc7wps waits for the mc7wps.exe child to exit before killing it and
        /// discarding its output.
        /// </summary>
        const int WAIT_MC7WPS_SEC = 30;
        /// <summary>
        /// The other WAIT_ constants are periods in loop passes. A step runs when waitSec is a
        /// multiple of its period, so mail and board run at 10, 20, 30 and so on, and calendar and
        /// approval run at 20, 40, 60.
        /// </summary>
        const int WAIT_MAIL_NOTIFY_SEC = 10;
        const int WAIT_CAL_NOTIFY_SEC = 20;
        /// <summary>
        /// The calendar builder runs on multiples of this period, and also once at waitSec 10 so
        /// the calendar list gets built soon after start.
        /// </summary>
        const int WAIT_CAL_CONSTRUCT_SEC = 60;
        const int WAIT_BOARD_NOTIFY_SEC = 10;
        const int WAIT_APV_NOTIFY_SEC = 20;

        /// <summary>
        /// The key pair is read once in Run and then passed to every Notifier and written to every
        /// mc7wps child. If the read fails, both stay empty and processing stays off for the life
        /// of the process.
        /// </summary>
        string _appServerPublicKey = "";
        string _appServerPrivateKey = "";
        /// <summary>
        /// Named exit event opened in OpenEvent4Exit; null when no such event existed at startup.
        /// </summary>
        EventWaitHandle _evtWait;
        /// <summary>
        /// Static, so every instance shares one count of send jobs in flight. Each Send* method
        /// changes it with Interlocked, and Run polls it during shutdown.
        /// </summary>
        static int _jobCountRunning = 0;
        /// <summary>
        /// Pending-item lists reloaded by Load on each pass. NeedRefresh is called after their
        /// database rows have been deleted or updated.
        /// </summary>
        MailNotifyList _mailNotifyList = new MailNotifyList();
        CalNotifyList _calNotifyList = new CalNotifyList();
        BoardNotifyList _boardNotifyList = new BoardNotifyList();
        ApvNotifyList _apvNotifyList = new ApvNotifyList();
        /// <summary>
        /// Cached subscription and rule sets. They stay null until MakeSubAndRuleDataSet first
        /// succeeds, and every Process* method returns early while either one is null.
        /// </summary>
        DataSet _dsSub;
        DataSet _dsRule;
        /// <summary>
        /// Last update-time values seen in global config. The initial "refresh" differs from the
        /// stored value, so the first call loads both sets; DeleteSubscription sets the
        /// subscription marker back to "refresh" to force a reload.
        /// </summary>
        string _dsSubUpdateTime = "refresh";
        string _dsRuleUpdateTime = "refresh";
        /// <summary>
        /// Log labels indexed by a board NotifyType. Only indexes 1 to 3 carry text, and a type
        /// must be 0 to 5 to index this array.
        /// </summary>
        string[] _boardNotifyType = {"", "새글", "답변", "댓글", "", ""};
        /// <summary>
        /// Log labels indexed by an approval ActType. Indexes 0 to 6 exist, and only 1 to 4 carry
        /// text.
        /// </summary>
        string[] _apvNotifyType = { "", "결재요청", "결재승인", "결재반려", "결재보류", "", "" };

        public CmdWebPush()
        {
        }

        /// <summary>
        /// Blocks the calling thread until the exit event fires or Program.forceExit is set, then
        /// waits briefly for send jobs and returns.
        /// </summary>
        public void Run()
        {
            int pid = Process.GetCurrentProcess().Id;

            LogWriter.Initialize();
            ILog log = LogManager.GetLogger(GetType());

            log.Info("------------------------------------------------------------------------------");
            log.Info(String.Format("Service started(PID={0})", pid));
            // The thread pool limits are logged because every send job, whether in-process or via
            // mc7wps, runs on a pool thread.
            int workerThreadsMin,
                workerThreadsMax,
                completionPortThreadsMin,
                completionPortThreadsMax;
            ThreadPool.GetMinThreads(out workerThreadsMin, out completionPortThreadsMin);
            ThreadPool.GetMaxThreads(out workerThreadsMax, out completionPortThreadsMax);

            log.Info(String.Format("Worker threads: min:{0} max:{1}", workerThreadsMin, workerThreadsMax));
            log.Info(String.Format("Completion port threads: min:{0} max:{1}", completionPortThreadsMin, completionPortThreadsMax));
            log.Info(String.Format("Call sender process: {0}", Mcsp.WebPushCallSenderProcess));
            // The exit event is opened once, before the loop. An event created after this point is
            // never seen, and only Program.forceExit can stop the loop.
            OpenEvent4Exit();

            Mcsp mcsp = new Mcsp();
            int waitSec = 0;
            bool bValidLicense = true;
            bool bApplyWebPush = false;
            // Startup config read. On a SQL error the keys stay empty and bApplyWebPush stays
            // false, so the loop still runs cleanup and exit checks but sends nothing.
            using (SqlConnection conn = new SqlConnection(Mcsp.ConnString))
            {
                try
                {
                    conn.Open();
                    _appServerPublicKey = mcsp.McGlobalConfigGetValue(conn, "WebPushAppServerPublicKey");
                    _appServerPrivateKey = mcsp.McGlobalConfigGetValue(conn, "WebPushAppServerPrivateKey");
                    // Only the exact lowercase string "true" turns web push on.
                    bApplyWebPush = mcsp.McGlobalConfigGetValue(conn, "WebPushApply") == "true";
                }
                catch (SqlException ex)
                {
                    log.Error("CmdWebPush.Run:DB " + ex.Message);
                }
            }

            // Both keys must be non-empty; their content is not checked here.
            bool bValidKeyPair = _appServerPublicKey.Length > 0 && _appServerPrivateKey.Length > 0;

            if (!bValidKeyPair)
            {
                log.Warn("Server key for web push service does not exist");
            }

            // bValidLicense starts true and is first checked only after 86400 passes. The apply
            // flag and the key pair are fixed for the process lifetime, so changing them in config
            // takes a restart.
            bool bProcess = bValidLicense && bApplyWebPush && bValidKeyPair;

            for (; ; )
            {
                // waitSec counts passes, not wall-clock seconds. Work done inside a pass, such as
                // the synchronous calendar build, delays the next tick, so the periods stretch
                // under load.
                Thread.Sleep(1000);
                waitSec++;

                if (bProcess)
                {
                    if (waitSec % WAIT_MAIL_NOTIFY_SEC == 0)
                    {
                        // The subscription and rule sets are reloaded only when their update-time
                        // values in the global config change. Mail always reloads first; until a
                        // reload has succeeded, the steps that walk _dsSub send nothing.
                        MakeSubAndRuleDataSet(mcsp);
                        ProcessMailNotification(mcsp);
                    }

                    // Calendar, board and approval processing only run when the schema version is
                    // 754 or higher; older schemas get mail notifications only.
                    if (Mcsp.SchemaVersion >= 754)
                    {
                        if (waitSec % WAIT_CAL_NOTIFY_SEC == 0)
                        {
                            // Calendar reloads the sets itself. When the update times are
                            // unchanged, this costs only two config reads.
                            MakeSubAndRuleDataSet(mcsp);
                            ProcessCalendarNotification(mcsp);
                        }

                        // Example: with periods of 20 and 60, the builder runs at waitSec 10, 60,
                        // 120, 180 and so on. It runs on the loop thread, not the thread pool.
                        if (waitSec == WAIT_CAL_NOTIFY_SEC/2 ||
                            waitSec % WAIT_CAL_CONSTRUCT_SEC == 0)
                        {
                            CalendarNotifyBuilder calBuilder = new CalendarNotifyBuilder();
                            calBuilder.Build();
                        }

                        if (waitSec % WAIT_BOARD_NOTIFY_SEC == 0)
                        {
                            // Board and approval do not reload the sets themselves. Their periods
                            // are multiples of the mail period, so in any pass where they run,
                            // mail has already refreshed the sets earlier in that same pass.
                            ProcessBoardNotification(mcsp);
                        }

                        if (waitSec % WAIT_APV_NOTIFY_SEC == 0)
                        {
                            ProcessApvNotification(mcsp);
                        }
                    }
                }

                // Exit is checked only after a pass's work, so the queuing in progress finishes
                // first. The Process* walks also stop early when Program.forceExit is set.
                if (ExitEventFired() || Program.forceExit)
                    break;

                // Hourly purge of old notify rows. It runs whether or not processing is enabled.
                if (waitSec % 3600 == 0)    // 1 hours
                {
                    DeleteOldNotifyData(mcsp);
                }

                if (waitSec % 86400 == 0)   // 1 day
                {
                    // Daily license check. A false result stops sending until a later daily check
                    // returns true, and old log files are pruned at the same time.
                    bValidLicense = CheckValidLicense();
                    bProcess = bValidLicense && bApplyWebPush && bValidKeyPair;
                    LogWriter.RemoveOldLogFiles();
                }
            }

            log.Info("Wait for completing work threads");
            // Timer for the shutdown wait. Jobs still running past the limit keep their pool
            // threads until the process ends.
            ElapedTime elapsed = new ElapedTime();
            // On shutdown, wait at most about 8 seconds for running send jobs. Jobs that are still
            // running after that are left unfinished.
            while (_jobCountRunning > 0)
            {
                Thread.Sleep(1000);
                if (elapsed.GetTotalElapsed().Seconds >= 8)
                {
                    break;
                }
            }

            log.Info(String.Format("Service stopped(PID={0})", pid));
        }

        /// <summary>
        /// Hourly purge that goes through one connection. A SQL error is logged, and any deletes
        /// after the failing one are skipped until the next hour.
        /// </summary>
        void DeleteOldNotifyData(Mcsp mcsp)
        {
            ILog log = LogManager.GetLogger(GetType());
            using (SqlConnection conn = new SqlConnection(Mcsp.ConnString))
            {
                try
                {
                    conn.Open();

                    mcsp.WpuMailNotifyListDeleteOld(conn);
                    if (Mcsp.SchemaVersion >= 754)
                    {
                        mcsp.WpuCalendarNotifyListDeleteOld(conn);
                        mcsp.WpuBoardNotifyListDeleteOld(conn);
                        mcsp.WpuApvNotifyListDeleteOld(conn);
                    }
                }
                catch (SqlException ex)
                {
                    log.Error("DeleteOldNotifyData:DB " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Refreshes _dsSub and _dsRule only when their update-time values in global config differ
        /// from the cached markers. Each set is replaced as a whole.
        /// </summary>
        void MakeSubAndRuleDataSet(Mcsp mcsp)
        {
            string strUpdateTime;
            using (SqlConnection conn = new SqlConnection(Mcsp.ConnString))
            {
                try
                {
                    conn.Open();
                    strUpdateTime = mcsp.McGlobalConfigGetValue(conn, "WpuUserSubscriptionUpdateTime");
                    // Example: config holds "A" and the marker holds "refresh", so the set is
                    // reloaded and the marker becomes "A". The next call reads "A" again and skips
                    // the reload.
                    if (strUpdateTime != _dsSubUpdateTime)
                    {
                        _dsSub = mcsp.WpuUserSubscriptionSelect(conn);
                        _dsSubUpdateTime = strUpdateTime;
                    }
                    strUpdateTime = mcsp.McGlobalConfigGetValue(conn, "WpuUserNotifyRuleUpdateTime");
                    if (strUpdateTime != _dsRuleUpdateTime)
                    {
                        _dsRule = mcsp.WpuUserNotifyRuleSelect(conn);
                        _dsRuleUpdateTime = strUpdateTime;
                    }
                }
                catch (SqlException ex)
                {
                    // A marker is stored only after its set has loaded, so whichever load failed
                    // is retried on the next call. A set that loaded before the failure stays
                    // updated.
                    log4net.LogManager.GetLogger(GetType()).Error("CmdWebPush.Run:DB " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Sends one push per subscription that has pending mail, summing up all of that user's
        /// pending mail items in a single notification.
        /// </summary>
        void ProcessMailNotification(Mcsp mcsp)
        {
            ILog log = LogManager.GetLogger(GetType());
            using (SqlConnection conn = new SqlConnection(Mcsp.ConnString))
            {
                try
                {
                    conn.Open();
                    // Load runs on every pass; what it re-reads depends on NotifyMailList and its
                    // refresh flag.
                    _mailNotifyList.Load(conn, mcsp);
                    // With no items, or with the sets not loaded yet, nothing is sent and the
                    // items stay in the database for a later pass.
                    if (_mailNotifyList.Count == 0 || _dsSub == null || _dsRule == null)
                        return;
                    bool needRefreshList = false;
                    // Each row joins a subscription with its user. du_id keys the items and the
                    // rule, ud_id names the subscription for deletion, ud_subscription is handed
                    // to the sender, and du_email is used in the payload and the logs.
                    foreach (DataRow drSub in _dsSub.Tables[0].Rows)
                    {
                        Guid duId = (Guid)drSub["du_id"];
                        MailNotifyItem[] notifyItems = _mailNotifyList.Select(duId);
                        if (notifyItems.Length > 0)
                        {
                            // When the rule does not match right now, the items are kept and
                            // retried on a later pass.
                            if (MatchNotifyRule(_dsRule, duId))
                            {
                                // The first item supplies the details, and MailCount tells the
                                // client how many items are pending. Example: three items give
                                // mailcount 3, with the subject and sender of notifyItems[0].
                                MailNotifyItem notifyInfo = notifyItems[0];
                                WebPushMailParam param = new WebPushMailParam();
                                param.ID = (int)drSub["ud_id"];
                                param.Subscription = (string)drSub["ud_subscription"];
                                param.Email = (string)drSub["du_email"];
                                param.Subject = notifyInfo.Subject;
                                param.MsgId = notifyInfo.MmID.ToString();
                                param.MailFrom = notifyInfo.From;
                                param.RecvDate = notifyInfo.RsTime;
                                param.MailCount = notifyItems.Length;

                                bool bInvoked;
                                // Picks the in-process sender or the mc7wps child for every queued
                                // job, according to a static setting.
                                if (Mcsp.WebPushCallSenderProcess)
                                    bInvoked = ThreadPool.QueueUserWorkItem(SendMailNotificationByProcess, param);
                                else
                                    bInvoked = ThreadPool.QueueUserWorkItem(SendMailNotification, param);
                                // Rows are deleted when the job is queued, not when the push
                                // succeeds, so a failed send is logged but never retried. If
                                // queuing fails, the items stay for the next pass.
                                if (bInvoked)
                                {
                                    // Builds a comma-separated id list for the delete. Example:
                                    // items 5, 9 and 12 give "5,9,12".
                                    string keyIDs = "";
                                    foreach (MailNotifyItem item in notifyItems)
                                    {
                                        if (keyIDs.Length > 0)
                                            keyIDs += ",";
                                        keyIDs += item.ID.ToString();
                                    }
                                    mcsp.WpuMailNotifyListDelete(conn, keyIDs);
                                    needRefreshList = true;
                                }
                            }
                        }
                        // A forced exit stops the walk. Subscribers not yet reached keep their
                        // items in the database.
                        if (Program.forceExit)
                            break;
                    }
                    // The list is told to reload because some of its rows were deleted during this
                    // walk.
                    if (needRefreshList)
                        _mailNotifyList.NeedRefresh();
                }
                catch (SqlException ex)
                {
                    log.Error("ProcessMailNotification:DB " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Decides whether a user may be notified now. It returns true when the user has no rule
        /// row or when ur_flag is 1; otherwise the current local day and time must fall inside the
        /// rule's weekday mask and time window.
        /// </summary>
        bool MatchNotifyRule(DataSet dsRule, Guid duId)
        {
            // DataTable.Select filter expression on du_id. When several rows match, only the first
            // one is used.
            string strFilter = String.Format("du_id = '{0}'", duId);
            DataRow[] rows = dsRule.Tables[0].Select(strFilter);
            if (rows.Length == 0)
                return true;

            DataRow drRule = rows[0];
            int flag = (int)drRule["ur_flag"];
            if (flag == 1)  // always
                return true;

            bool bMatched = false;
            // ur_utcoffset, ur_begintime and ur_endtime are read as tick counts through
            // TimeSpan(long). Example: a 9-hour offset is stored as 324000000000 ticks, so 01:30
            // UTC becomes 10:30 local time.
            TimeSpan utcOffset = new TimeSpan((long)drRule["ur_utcoffset"]);
            int weekday = (int)drRule["ur_weekday"];
            DateTime utcNow = DateTime.UtcNow;
            DateTime localTime = utcNow.AddMinutes(utcOffset.TotalMinutes);
            // ur_weekday is a bit mask with bit n for DayOfWeek n, where Sunday is 0. Example: 62
            // = 2+4+8+16+32 covers Monday to Friday; a local Saturday gives bit 64, and 64 & 62 =
            // 0, so there is no match.
            if (((1 << (int)localTime.DayOfWeek) & weekday) > 0)
            {
                TimeSpan beginTime = new TimeSpan((long)drRule["ur_begintime"]);
                TimeSpan endTime = new TimeSpan((long)drRule["ur_endtime"]);
                // Both ends are inclusive and compared as times of day. Example: with 09:00 to
                // 18:00, local 10:30 and 18:00:00 match, but 18:00:01 does not.
                if (localTime.TimeOfDay.CompareTo(beginTime) >= 0 && localTime.TimeOfDay.CompareTo(endTime) <= 0)
                {
                    bMatched = true;
                }
            }
            return bMatched;
        }

        /// <summary>
        /// Thread-pool job that pushes one mail summary in-process and deletes the subscription if
        /// the push service reports it as gone.
        /// </summary>
        void SendMailNotification(object paramObj)
        {
            // jobCount is the counter after the increment, so the log prefix shows how many jobs
            // were running including this one.
            int jobCount = Interlocked.Increment(ref _jobCountRunning);
            ILog log = LogManager.GetLogger(GetType());
            ElapedTime elapsed = new ElapedTime();
            WebPushMailParam param = (WebPushMailParam)paramObj;
            // The JSON keys are the property names of WebPushJsonMailParam. recvdate uses the "s"
            // format, yyyy-MM-ddTHH:mm:ss with no offset, and mailcount is sent as a string.
            string sendData = Newtonsoft.Json.JsonConvert.SerializeObject(new WebPushJsonMailParam
            {
                ntype = "mail",
                msgid = param.MsgId,
                subject = param.Subject,
                mailfrom = param.MailFrom,
                recvdate = param.RecvDate.ToString("s"),
                mailcount = param.MailCount.ToString()
            });
            bool needUnsubscribe;
            string errorMsg;
            {
                // A new Notifier is built for each job, so concurrent jobs share only the key
                // strings.
                Notifier notifier = new Notifier(_appServerPublicKey, _appServerPrivateKey);
                // Send reports success through its return value and reports through
                // needUnsubscribe whether the subscription should be dropped. Both the success and
                // failure paths are logged at Info level.
                if (notifier.Send(param.Subscription, sendData, out needUnsubscribe, out errorMsg))
                {
                    int msecElapsed = (int)elapsed.GetTotalElapsed().TotalMilliseconds;
                    log.Info(String.Format("({0},{1}ms) Send notification to {2}, msg count={3}, msg id={4}, from={5}, subject={6}, end point={7}",
                                            jobCount, msecElapsed, param.Email, param.MailCount, param.MsgId, param.MailFrom, param.Subject, notifier.EndPoint));
                }
                else
                {
                    int msecElapsed = (int)elapsed.GetTotalElapsed().TotalMilliseconds;
                    log.Info(String.Format("({0},{1}ms) Failed to send notification to {2}, msg count={3}, msg id={4}, from={5}, subject={6}, end point={7}, error={8}",
                                            jobCount, msecElapsed, param.Email, param.MailCount, param.MsgId, param.MailFrom, param.Subject, notifier.EndPoint, errorMsg));
                }
            }

            // Deletes the subscription row and marks the cached subscription set stale. The mail
            // rows for this job were already deleted when it was queued.
            if (needUnsubscribe)
            {
                DeleteSubscription(param.ID, param.Email);
            }

            // The decrement comes last, so the shutdown wait also covers logging and subscription
            // cleanup.
            Interlocked.Decrement(ref _jobCountRunning);
        }

        /// <summary>
        /// Data handed to a mail send job, filled from one subscription row plus the first pending
        /// mail item.
        /// </summary>
        class WebPushMailParam
        {
            public int ID { get; set; }
            public string Subscription { get; set; }
            public string Email { get; set; }
            public string Subject { get; set; }
            public string MsgId { get; set; }
            public string MailFrom { get; set; }
            public DateTime RecvDate { get; set; }
            public int MailCount { get; set; }
        }

        /// <summary>
        /// Shape of the mail push payload. The lowercase property names are the JSON keys the
        /// client receives, so renaming them changes the wire format.
        /// </summary>
        class WebPushJsonMailParam
        {       // Json
            public string ntype { get; set; }      // notify type
            public string msgid { get; set; }
            public string subject { get; set; }
            public string mailfrom { get; set; }
            public string recvdate { get; set; }
            public string mailcount { get; set; }
        }

        /// <summary>
        /// Same job as SendMailNotification, but it hands the push to a child mc7wps process and
        /// reads a JSON reply instead of using Notifier.
        /// </summary>
        void SendMailNotificationByProcess(object paramObj)
        {
            int jobCount = Interlocked.Increment(ref _jobCountRunning);
            ILog log = LogManager.GetLogger(GetType());
            ElapedTime elapsed = new ElapedTime();
            WebPushMailParam param = (WebPushMailParam)paramObj;
            string sendData = Newtonsoft.Json.JsonConvert.SerializeObject(new WebPushJsonMailParam
            {
                ntype = "mail",
                msgid = param.MsgId,
                subject = param.Subject,
                mailfrom = param.MailFrom,
                recvdate = param.RecvDate.ToString("s"),
                mailcount = param.MailCount.ToString()
            });
            // CallMc7wps returns an empty string after a timeout or a failed launch. Json.NET
            // turns an empty string into null, which leads to the warning branch below.
            Mc7wpsReturn retObj = Newtonsoft.Json.JsonConvert.DeserializeObject<Mc7wpsReturn>(CallMc7wps(param.Subscription, sendData));
            int msecElapsed = (int)elapsed.GetTotalElapsed().TotalMilliseconds;
            if (retObj != null)
            {
                // Only "OK" and "ERR" are logged. For any other retCode nothing is logged, but
                // invalidSubscription is still acted on.
                if (retObj.retCode == "OK")
                {
                    log.Info(String.Format("({0},{1}ms) Send notification to {2}, msg id={3}, msg count={4}, from={5}, subject={6}, end point={7}",
                                            jobCount, msecElapsed, param.Email, param.MsgId, param.MailCount, param.MailFrom, param.Subject, retObj.endPoint));
                }
                else if (retObj.retCode == "ERR")
                {
                    log.Info(String.Format("({0},{1}ms) Failed to send notification to {2}, msg id={3}, msg count={4}, msg id={5}, from={6}, subject={7}, end point={8}, error={9}",
                                            jobCount, msecElapsed, param.Email, param.MsgId, param.MailCount, param.MsgId, param.MailFrom, param.Subject, retObj.endPoint, retObj.errorMsg));
                }
                if (retObj.invalidSubscription)
                {
                    DeleteSubscription(param.ID, param.Email);
                }
            }
            else
            {
                log.Warn(String.Format("({0},{1}ms) Cannot get a response from mc7wps to {2}, msg count={3}, msg id={4}, from={5}, subject={6}",
                                        jobCount, msecElapsed, param.Email, param.MailCount, param.MsgId, param.MailFrom, param.Subject));
            }

            Interlocked.Decrement(ref _jobCountRunning);
        }

        /// <summary>
        /// Sends one push per pending calendar item for each subscriber whose rule matches, then
        /// updates the handled rows.
        /// </summary>
        void ProcessCalendarNotification(Mcsp mcsp)
        {
            ILog log = LogManager.GetLogger(GetType());
            using (SqlConnection conn = new SqlConnection(Mcsp.ConnString))
            {
                try
                {
                    conn.Open();
                    _calNotifyList.Load(conn, mcsp);
                    if (_calNotifyList.Count == 0 || _dsSub == null || _dsRule == null)
                        return;
                    bool needRefreshList = false;
                    foreach (DataRow drSub in _dsSub.Tables[0].Rows)
                    {
                        Guid duId = (Guid)drSub["du_id"];
                        AppNotifyItem[] notifyItems = _calNotifyList.Select(duId);
                        if (notifyItems.Length > 0)
                        {
                            if (MatchNotifyRule(_dsRule, duId))
                            {
                                // The id list is rebuilt for each subscriber, and only items whose
                                // job was queued are added to it.
                                string keyIDs = "";
                                foreach (AppNotifyItem notifyItem in notifyItems)
                                {
                                    WebPushAppParam param = new WebPushAppParam();
                                    param.ID = (int)drSub["ud_id"];
                                    param.Subscription = (string)drSub["ud_subscription"];
                                    param.Email = (string)drSub["du_email"];
                                    param.CalendarName = notifyItem.CalName;
                                    param.Subject = notifyItem.Subject;
                                    param.ItemID = notifyItem.ID;

                                    bool bInvoked;
                                    if (Mcsp.WebPushCallSenderProcess)
                                        bInvoked = ThreadPool.QueueUserWorkItem(SendAppNotificationByProcess, param);
                                    else
                                        bInvoked = ThreadPool.QueueUserWorkItem(SendAppNotification, param);
                                    if (bInvoked)
                                    {
                                        if (keyIDs.Length > 0)
                                            keyIDs += ",";
                                        keyIDs += notifyItem.ID.ToString();
                                        needRefreshList = true;
                                    }
                                }
                                // Calendar rows are passed to WpuCalendarNotifyListUpdate with the
                                // id list rather than deleted. needRefreshList is shared across
                                // the whole walk, not reset for each subscriber.
                                if (needRefreshList)
                                    mcsp.WpuCalendarNotifyListUpdate(conn, keyIDs);
                            }
                        }
                        if (Program.forceExit)
                            break;
                    }
                    if (needRefreshList)
                        _calNotifyList.NeedRefresh();
                }
                catch (SqlException ex)
                {
                    log.Error("ProcessCalendarNotification:DB " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Thread-pool job that pushes one calendar item in-process. Apart from the payload it
        /// follows the same pattern as SendMailNotification.
        /// </summary>
        void SendAppNotification(object paramObj)
        {
            int jobCount = Interlocked.Increment(ref _jobCountRunning);
            ILog log = LogManager.GetLogger(GetType());
            ElapedTime elapsed = new ElapedTime();
            WebPushAppParam param = (WebPushAppParam)paramObj;
            // The appointment payload includes the user's email and the calendar name, and its
            // ntype is "appointment".
            string sendData = Newtonsoft.Json.JsonConvert.SerializeObject(new WebPushJsonAppParam
            {
                ntype = "appointment",
                email = param.Email,
                calname = param.CalendarName,
                subject = param.Subject
            });
            bool needUnsubscribe;
            string errorMsg;
            {
                Notifier notifier = new Notifier(_appServerPublicKey, _appServerPrivateKey);
                if (notifier.Send(param.Subscription, sendData, out needUnsubscribe, out errorMsg))
                {
                    int msecElapsed = (int)elapsed.GetTotalElapsed().TotalMilliseconds;
                    log.Info(String.Format("({0},{1}ms) Send notification to {2}, appointment id={3}, calname={4}, subject={5}, end point={6}",
                                            jobCount, msecElapsed, param.Email, param.ItemID, param.CalendarName, param.Subject, notifier.EndPoint));
                }
                else
                {
                    int msecElapsed = (int)elapsed.GetTotalElapsed().TotalMilliseconds;
                    log.Info(String.Format("({0},{1}ms) Failed to send notification to {2}, appointment id={3}, calname={4}, subject={5}, end point={6}, error = {7}",
                                            jobCount, msecElapsed, param.Email, param.ItemID, param.CalendarName, param.Subject, notifier.EndPoint, errorMsg));
                }
            }

            if (needUnsubscribe)
            {
                DeleteSubscription(param.ID, param.Email);
            }

            Interlocked.Decrement(ref _jobCountRunning);
        }

        /// <summary>
        /// Data for one calendar send job. ItemID is the calendar notify row id and appears only in
        /// log lines.
        /// </summary>
        class WebPushAppParam
        {
            public int ID { get; set; }
            public string Subscription { get; set; }
            public string Email { get; set; }
            public string CalendarName { get; set; }
            public string Subject { get; set; }
            public int ItemID { get; set; }
        }

        /// <summary>
        /// Shape of the appointment push payload; the property names are the JSON keys.
        /// </summary>
        class WebPushJsonAppParam
        {       // Json
            public string ntype { get; set; }      // notify type
            public string email { get; set; }
            public string calname { get; set; }
            public string subject { get; set; }
        }

        /// <summary>
        /// Child-process variant for calendar items. Unlike the mail, board and approval variants,
        /// it logs every retCode other than "OK" as a failure.
        /// </summary>
        void SendAppNotificationByProcess(object paramObj)
        {
            int jobCount = Interlocked.Increment(ref _jobCountRunning);
            ILog log = LogManager.GetLogger(GetType());
            ElapedTime elapsed = new ElapedTime();
            WebPushAppParam param = (WebPushAppParam)paramObj;
            string sendData = Newtonsoft.Json.JsonConvert.SerializeObject(new WebPushJsonAppParam
            {
                ntype = "appointment",
                email = param.Email,
                calname = param.CalendarName,
                subject = param.Subject
            });
            Mc7wpsReturn retObj = Newtonsoft.Json.JsonConvert.DeserializeObject<Mc7wpsReturn>(CallMc7wps(param.Subscription, sendData));
            int msecElapsed = (int)elapsed.GetTotalElapsed().TotalMilliseconds;
            if (retObj != null)
            {
                if (retObj.retCode == "OK")
                {
                    log.Info(String.Format("({0},{1}ms) Send notification to {2}, appointment id={3}, calname={4}, subject={5}, end point={6}",
                                            jobCount, msecElapsed, param.Email, param.ItemID, param.CalendarName, param.Subject, retObj.endPoint));
                }
                else
                {
                    log.Info(String.Format("({0},{1}ms) Failed to send notification to {2}, appointment id={3}, calname={4}, subject={5}, end point={6}, error = {7}",
                                            jobCount, msecElapsed, param.Email, param.ItemID, param.CalendarName, param.Subject, retObj.endPoint, retObj.errorMsg));
                }
                if (retObj.invalidSubscription)
                {
                    DeleteSubscription(param.ID, param.Email);
                }
            }
            else
            {
                log.Warn(String.Format("({0},{1}ms) Cannot get a response from mc7wps to {2}, appointment id={3}, calname={4}, subject={5}",
                                        jobCount, msecElapsed, param.Email, param.ItemID, param.CalendarName, param.Subject));
            }

            Interlocked.Decrement(ref _jobCountRunning);
        }

        /// <summary>
        /// Sends one push per pending board item for each subscriber whose rule matches, then
        /// deletes the handled rows.
        /// </summary>
        void ProcessBoardNotification(Mcsp mcsp)
        {
            ILog log = LogManager.GetLogger(GetType());
            using (SqlConnection conn = new SqlConnection(Mcsp.ConnString))
            {
                try
                {
                    conn.Open();
                    _boardNotifyList.Load(conn, mcsp);
                    if (_boardNotifyList.Count == 0 || _dsSub == null || _dsRule == null)
                        return;

                    bool needRefreshList = false;
                    foreach (DataRow drSub in _dsSub.Tables[0].Rows)
                    {
                        Guid duId = (Guid)drSub["du_id"];
                        BoardNotifyItem[] notifyItems = _boardNotifyList.Select(duId);
                        if (notifyItems.Length > 0)
                        {
                            if (MatchNotifyRule(_dsRule, duId))
                            {
                                string keyIDs = "";
                                foreach (BoardNotifyItem notifyItem in notifyItems)
                                {
                                    WebPushBoardParam param = new WebPushBoardParam();
                                    param.ID = (int)drSub["ud_id"];
                                    param.Subscription = (string)drSub["ud_subscription"];
                                    param.Email = (string)drSub["du_email"];
                                    // The board item's BtID travels as articleId in the payload.
                                    param.ArticleID = notifyItem.BtID;
                                    param.BoardName = notifyItem.BoardName;
                                    param.Author = notifyItem.Writer;
                                    param.Subject = notifyItem.Subject;
                                    // NotifyType is sent as a number in the payload and also used
                                    // by the send job as an index into _boardNotifyType.
                                    param.NotifyType = notifyItem.NotifyType;

                                    bool bInvoked;
                                    if (Mcsp.WebPushCallSenderProcess)
                                        bInvoked = ThreadPool.QueueUserWorkItem(SendBoardNotificationByProcess, param);
                                    else
                                        bInvoked = ThreadPool.QueueUserWorkItem(SendBoardNotification, param);
                                    if (bInvoked)
                                    {
                                        if (keyIDs.Length > 0)
                                            keyIDs += ",";
                                        keyIDs += notifyItem.ID.ToString();
                                        needRefreshList = true;
                                    }
                                }
                                // Deletes only the ids whose jobs were queued for this subscriber.
                                if (needRefreshList)
                                    mcsp.WpuBoardNotifyListDelete(conn, keyIDs);
                            }
                        }
                        if (Program.forceExit)
                            break;
                    }
                    if (needRefreshList)
                        _boardNotifyList.NeedRefresh();
                }
                catch (SqlException ex)
                {
                    log.Error("ProcessBoardNotification:DB " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Thread-pool job that pushes one board item in-process and drops the subscription when
        /// told to.
        /// </summary>
        void SendBoardNotification(object paramObj)
        {
            int jobCount = Interlocked.Increment(ref _jobCountRunning);
            ILog log = LogManager.GetLogger(GetType());
            ElapedTime elapsed = new ElapedTime();
            WebPushBoardParam param = (WebPushBoardParam)paramObj;
            string sendData = Newtonsoft.Json.JsonConvert.SerializeObject(new WebPushJsonBoardParam
            {
                ntype = "article",
                email = param.Email,
                articleId = param.ArticleID,
                boardName = param.BoardName,
                author = param.Author,
                subject = param.Subject,
                notifyType = param.NotifyType
            });
            bool needUnsubscribe;
            string errorMsg;
            // The label is used only in the log; the payload carries the numeric type. NotifyType
            // must be 0 to 5 to index the array.
            string notifyType = _boardNotifyType[param.NotifyType];
            {
                Notifier notifier = new Notifier(_appServerPublicKey, _appServerPrivateKey);
                if (notifier.Send(param.Subscription, sendData, out needUnsubscribe, out errorMsg))
                {
                    int msecElapsed = (int)elapsed.GetTotalElapsed().TotalMilliseconds;
                    log.Info(String.Format("({0},{1}ms) Send notification to {2}, article id={3}, notify={4}, board={5}, author={6}, subject={7}, end point={8}",
                                            jobCount, msecElapsed, param.Email, param.ArticleID, notifyType, param.BoardName, param.Author, param.Subject, notifier.EndPoint));
                }
                else
                {
                    int msecElapsed = (int)elapsed.GetTotalElapsed().TotalMilliseconds;
                    log.Info(String.Format("({0},{1}ms) Failed to send notification to {2}, article id={3}, notify={4}, board={5}, author={6}, subject={7}, end point={8}, error = {9}",
                                            jobCount, msecElapsed, param.Email, param.ArticleID, notifyType, param.BoardName, param.Author, param.Subject, notifier.EndPoint, errorMsg));
                }
            }

            if (needUnsubscribe)
            {
                DeleteSubscription(param.ID, param.Email);
            }

            Interlocked.Decrement(ref _jobCountRunning);
        }

        /// <summary>
        /// Data for one board send job, filled from one subscription row and one board item.
        /// </summary>
        class WebPushBoardParam
        {
            public int ID { get; set; }
            public string Subscription { get; set; }
            public string Email { get; set; }
            public int ArticleID { get; set; }
            public string BoardName { get; set; }
            public string Author { get; set; }
            public string Subject { get; set; }
            public int NotifyType { get; set; }
        }

        /// <summary>
        /// Shape of the article push payload; articleId and notifyType are serialized as JSON
        /// numbers.
        /// </summary>
        class WebPushJsonBoardParam
        {       // Json
            public string ntype { get; set; }      // notify type
            public string email { get; set; }
            public int articleId { get; set; }
            public string boardName { get; set; }
            public string author { get; set; }
            public string subject { get; set; }
            public int notifyType { get; set; }
        }

        /// <summary>
        /// Child-process variant for board items. It follows the same reply handling as
        /// SendMailNotificationByProcess.
        /// </summary>
        void SendBoardNotificationByProcess(object paramObj)
        {
            int jobCount = Interlocked.Increment(ref _jobCountRunning);
            ILog log = LogManager.GetLogger(GetType());
            ElapedTime elapsed = new ElapedTime();
            WebPushBoardParam param = (WebPushBoardParam)paramObj;
            string sendData = Newtonsoft.Json.JsonConvert.SerializeObject(new WebPushJsonBoardParam
            {
                ntype = "article",
                email = param.Email,
                articleId = param.ArticleID,
                boardName = param.BoardName,
                author = param.Author,
                subject = param.Subject,
                notifyType = param.NotifyType
            });
            // The label is looked up before the child runs, so it is ready for whichever log line
            // applies.
            string notifyType = _boardNotifyType[param.NotifyType];
            Mc7wpsReturn retObj = Newtonsoft.Json.JsonConvert.DeserializeObject<Mc7wpsReturn>(CallMc7wps(param.Subscription, sendData));
            int msecElapsed = (int)elapsed.GetTotalElapsed().TotalMilliseconds;
            if (retObj != null)
            {
                if (retObj.retCode == "OK")
                {
                    log.Info(String.Format("({0},{1}ms) Send notification to {2}, article id={3}, notify={4}, board={5}, author={6}, subject={7}, end point={8}",
                                            jobCount, msecElapsed, param.Email, param.ArticleID, notifyType, param.BoardName, param.Author, param.Subject, retObj.endPoint));
                }
                else if (retObj.retCode == "ERR")
                {
                    log.Info(String.Format("({0},{1}ms) Failed to send notification to {2}, article id={3}, notify={4}, board={5}, author={6}, subject={7}, end point={8}, error = {9}",
                                            jobCount, msecElapsed, param.Email, param.ArticleID, notifyType, param.BoardName, param.Author, param.Subject, retObj.endPoint, retObj.errorMsg));
                }
                if (retObj.invalidSubscription)
                {
                    DeleteSubscription(param.ID, param.Email);
                }
            }
            else
            {
                log.Warn(String.Format("({0},{1}ms) Cannot get a response from mc7wps to {2}, article id={3}, notify={4}, board={5}, author={6}, subject={7}",
                                        jobCount, msecElapsed, param.Email, param.ArticleID, notifyType, param.BoardName, param.Author, param.Subject));
            }

            Interlocked.Decrement(ref _jobCountRunning);
        }

        /// <summary>
        /// Sends one push per pending approval item for each subscriber whose rule matches, then
        /// deletes the handled rows.
        /// </summary>
        void ProcessApvNotification(Mcsp mcsp)
        {
            ILog log = LogManager.GetLogger(GetType());
            using (SqlConnection conn = new SqlConnection(Mcsp.ConnString))
            {
                try
                {
                    conn.Open();
                    _apvNotifyList.Load(conn, mcsp);
                    if (_apvNotifyList.Count == 0 || _dsSub == null || _dsRule == null)
                        return;

                    bool needRefreshList = false;
                    foreach (DataRow drSub in _dsSub.Tables[0].Rows)
                    {
                        Guid duId = (Guid)drSub["du_id"];
                        ApvNotifyItem[] notifyItems = _apvNotifyList.Select(duId);
                        if (notifyItems.Length > 0)
                        {
                            if (MatchNotifyRule(_dsRule, duId))
                            {
                                string keyIDs = "";
                                foreach (ApvNotifyItem notifyItem in notifyItems)
                                {
                                    WebPushApvParam param = new WebPushApvParam();
                                    param.ID = (int)drSub["ud_id"];
                                    param.Subscription = (string)drSub["ud_subscription"];
                                    param.Email = (string)drSub["du_email"];
                                    // DocumentID appears only in log lines; the approval payload
                                    // carries no document id.
                                    param.DocumentID = notifyItem.ApdID.ToString();
                                    param.Drafter = notifyItem.Drafter;
                                    param.Subject = notifyItem.Subject;
                                    param.Comment = notifyItem.Comment;
                                    // ActType goes into the payload as actType and also indexes
                                    // _apvNotifyType in the send job.
                                    param.ActType = notifyItem.ActType;
                                    param.ActDate = notifyItem.ActDate;
                                    param.ApvType = notifyItem.ApvType;

                                    bool bInvoked;
                                    if (Mcsp.WebPushCallSenderProcess)
                                        bInvoked = ThreadPool.QueueUserWorkItem(SendApvNotificationByProcess, param);
                                    else
                                        bInvoked = ThreadPool.QueueUserWorkItem(SendApvNotification, param);
                                    if (bInvoked)
                                    {
                                        if (keyIDs.Length > 0)
                                            keyIDs += ",";
                                        keyIDs += notifyItem.ID.ToString();
                                        needRefreshList = true;
                                    }
                                }
                                // Deletes only the ids whose jobs were queued for this subscriber.
                                if (needRefreshList)
                                    mcsp.WpuApvNotifyListDelete(conn, keyIDs);
                            }
                        }
                        if (Program.forceExit)
                            break;
                    }
                    if (needRefreshList)
                        _apvNotifyList.NeedRefresh();
                }
                catch (SqlException ex)
                {
                    log.Error("ProcessApvNotification:DB " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Thread-pool job that pushes one approval item in-process and drops the subscription when
        /// told to.
        /// </summary>
        void SendApvNotification(object paramObj)
        {
            int jobCount = Interlocked.Increment(ref _jobCountRunning);
            ILog log = LogManager.GetLogger(GetType());
            ElapedTime elapsed = new ElapedTime();
            WebPushApvParam param = (WebPushApvParam)paramObj;
            // ActDate and ApvType are passed through as the strings the notify item holds, without
            // any parsing.
            string sendData = Newtonsoft.Json.JsonConvert.SerializeObject(new WebPushJsonApvParam
            {
                ntype = "approval",
                email = param.Email,
                drafter = param.Drafter,
                subject = param.Subject,
                comment = param.Comment,
                actType = param.ActType,
                actDate = param.ActDate,
                apvType = param.ApvType
            });
            bool needUnsubscribe;
            string errorMsg;
            // The label is for logging only. ActType must be 0 to 6 to index the array.
            string notifyType = _apvNotifyType[param.ActType];
            {
                Notifier notifier = new Notifier(_appServerPublicKey, _appServerPrivateKey);
                if (notifier.Send(param.Subscription, sendData, out needUnsubscribe, out errorMsg))
                {
                    int msecElapsed = (int)elapsed.GetTotalElapsed().TotalMilliseconds;
                    log.Info(String.Format("({0},{1}ms) Send notification to {2}, document id={3}, notify={4}, drafter={5}, subject={6}, end point={7}",
                                            jobCount, msecElapsed, param.Email, param.DocumentID, notifyType, param.Drafter, param.Subject, notifier.EndPoint));
                }
                else
                {
                    int msecElapsed = (int)elapsed.GetTotalElapsed().TotalMilliseconds;
                    log.Info(String.Format("({0},{1}ms) Failed to send notification to {2}, document id={3}, notify={4}, drafter={5}, subject={6}, end point={7}, error = {8}",
                                            jobCount, msecElapsed, param.Email, param.DocumentID, notifyType, param.Drafter, param.Subject, notifier.EndPoint, errorMsg));
                }
            }

            if (needUnsubscribe)
            {
                DeleteSubscription(param.ID, param.Email);
            }

            Interlocked.Decrement(ref _jobCountRunning);
        }

        /// <summary>
        /// Data for one approval send job, filled from one subscription row and one approval item.
        /// </summary>
        class WebPushApvParam
        {
            public int ID { get; set; }
            public string Subscription { get; set; }
            public string Email { get; set; }
            public string DocumentID { get; set; }
            public string Drafter { get; set; }
            public string Subject { get; set; }
            public string Comment { get; set; }
            public int ActType { get; set; }
            public string ActDate { get; set; }
            public string ApvType { get; set; }
        }

        /// <summary>
        /// Shape of the approval push payload; actType is a JSON number, and the other fields are
        /// strings.
        /// </summary>
        class WebPushJsonApvParam
        {       // Json
            public string ntype { get; set; }      // notify type
            public string email { get; set; }
            public string drafter { get; set; }
            public string subject { get; set; }
            public string comment { get; set; }
            public int actType { get; set; }
            public string actDate { get; set; }
            public string apvType { get; set; }
        }

        /// <summary>
        /// Child-process variant for approval items. It follows the same reply handling as
        /// SendMailNotificationByProcess.
        /// </summary>
        void SendApvNotificationByProcess(object paramObj)
        {
            int jobCount = Interlocked.Increment(ref _jobCountRunning);
            ILog log = LogManager.GetLogger(GetType());
            ElapedTime elapsed = new ElapedTime();
            WebPushApvParam param = (WebPushApvParam)paramObj;
            string sendData = Newtonsoft.Json.JsonConvert.SerializeObject(new WebPushJsonApvParam
            {
                ntype = "approval",
                email = param.Email,
                drafter = param.Drafter,
                subject = param.Subject,
                comment = param.Comment,
                actType = param.ActType,
                actDate = param.ActDate,
                apvType = param.ApvType
            });
            string notifyType = _apvNotifyType[param.ActType];
            Mc7wpsReturn retObj = Newtonsoft.Json.JsonConvert.DeserializeObject<Mc7wpsReturn>(CallMc7wps(param.Subscription, sendData));
            int msecElapsed = (int)elapsed.GetTotalElapsed().TotalMilliseconds;
            if (retObj != null)
            {
                if (retObj.retCode == "OK")
                {
                    log.Info(String.Format("({0},{1}ms) Send notification to {2}, document id={3}, notify={4}, drafter={5}, subject={6}, end point={7}",
                                            jobCount, msecElapsed, param.Email, param.DocumentID, notifyType, param.Drafter, param.Subject, retObj.endPoint));
                }
                else if (retObj.retCode == "ERR")
                {
                    log.Info(String.Format("({0},{1}ms) Failed to send notification to {2}, document id={3}, notify={4}, drafter={5}, subject={6}, end point={7}, error = {8}",
                                            jobCount, msecElapsed, param.Email, param.DocumentID, notifyType, param.Drafter, param.Subject, retObj.endPoint, retObj.errorMsg));
                }
                if (retObj.invalidSubscription)
                {
                    DeleteSubscription(param.ID, param.Email);
                }
            }
            else
            {
                log.Warn(String.Format("({0},{1}ms) Cannot get a response from mc7wps to {2}, document id={3}, notify={4}, drafter={5}, subject={6}",
                                        jobCount, msecElapsed, param.Email, param.DocumentID, notifyType, param.Drafter, param.Subject));
            }

            Interlocked.Decrement(ref _jobCountRunning);
        }

        /// <summary>
        /// Reads MajAppStateFlagEx from global config; only the exact string "true" counts as
        /// valid.
        /// </summary>
        bool CheckValidLicense()
        {
            bool bValid = false;
            ILog log = LogManager.GetLogger(GetType());
            Mcsp mcsp = new Mcsp();
            using (SqlConnection conn = new SqlConnection(Mcsp.ConnString))
            {
                try
                {
                    conn.Open();
                    bValid = mcsp.McGlobalConfigGetValue(conn, "MajAppStateFlagEx") == "true";
                    if (!bValid)
                    {
                        log.Warn("Invalid maintenance license");
                    }
                }
                catch (SqlException ex)
                {
                    log.Error("Maintenance license check error:DB " + ex.Message);
                    // A SQL error counts as valid, so sending carries on and the next daily check
                    // decides again.
                    bValid = true;  // for temp.
                }
            }
            return bValid;
        }

        /// <summary>
        /// Looks up the exit event that another process must already have created. When it is
        /// missing, the loop can only be stopped through Program.forceExit.
        /// </summary>
        void OpenEvent4Exit()
        {
            ILog log = LogManager.GetLogger(GetType());
            try
            {
                // The Global\ prefix puts the name in the machine-wide namespace, so a process in
                // another session can signal it. OpenExisting throws when no event exists, which
                // leads to the catch.
                _evtWait = EventWaitHandle.OpenExisting("Global\\Mc7WebPushExit");
            }
            catch
            {
                log.Info("No exit event opened");
                _evtWait = null;
            }
        }

        /// <summary>
        /// WaitOne(0) polls the event without blocking and returns true once it is signalled.
        /// </summary>
        bool ExitEventFired()
        {
            return _evtWait != null && _evtWait.WaitOne(0);
        }

        /// <summary>
        /// Called from send jobs on pool threads when a push reports a dead subscription. It
        /// deletes the row by its ud_id.
        /// </summary>
        void DeleteSubscription(int id, string email)
        {
            ILog log = LogManager.GetLogger(GetType());
            Mcsp mcsp = new Mcsp();
            using (SqlConnection conn = new SqlConnection(Mcsp.ConnString))
            {
                log.Info(String.Format("Invalid subscription for {0} has been deleted, ID = {1}", email, id));
                // The marker is reset before the delete is tried, so the subscription set is
                // reloaded on the next pass even if the delete fails.
                _dsSubUpdateTime = "refresh";
                try
                {
                    conn.Open();
                    mcsp.WpuUserSubscriptionDelete(conn, id);
                }
                catch (SqlException ex)
                {
                    log.Error("DeleteSubscription:DB " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Shape of the JSON reply that CallMc7wps returns; the property names must match the
        /// reply's keys.
        /// </summary>
        class Mc7wpsReturn
        {
            public string retCode { get; set; }
            public Boolean invalidSubscription { get; set; }
            public string errorMsg { get; set; }
            public string endPoint { get; set; }
        }

        /// <summary>
        /// Runs mc7wps.exe once for one push and returns its standard output, or an empty string on
        /// a timeout.
        /// </summary>
        string CallMc7wps(string subscription, string sendData)
        {
            ILog log = LogManager.GetLogger(GetType());
            string recvData = "";
            using (Process process = new Process())
            {
                // The path is built from the current working directory, not from the location of
                // this executable.
                process.StartInfo.FileName = Directory.GetCurrentDirectory() + "\\mc7wps.exe";
                process.StartInfo.Arguments = "";
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.RedirectStandardInput = true;
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.CreateNoWindow = true;
                // The handler runs on a separate thread. Non-empty lines are joined with no
                // separator, so a reply split over several lines becomes one JSON string, and
                // blank lines are dropped.
                process.OutputDataReceived += new DataReceivedEventHandler((sender, e) =>
                {
                    if(!String.IsNullOrEmpty(e.Data))
                    {
                        recvData += e.Data;
                    }
                });
                try
                {
                    process.Start();
                    process.BeginOutputReadLine();
                    // The child receives four lines in this order: public key, private key,
                    // subscription and payload. Closing standard input afterwards signals the end
                    // of the request.
                    process.StandardInput.WriteLine(_appServerPublicKey);
                    process.StandardInput.WriteLine(_appServerPrivateKey);
                    process.StandardInput.WriteLine(subscription);
                    process.StandardInput.WriteLine(sendData);
                    process.StandardInput.Close();
                    // The wait gives up after 30 seconds and kills the child. Whatever output
                    // has arrived by then is dropped, so no partial reply is returned.
                    if (process.WaitForExit(WAIT_MC7WPS_SEC * 1000)) process.WaitForExit();
                    else { process.Kill(); process.WaitForExit(); recvData = ""; }
                    // Close releases the process handle; the using block would also dispose it.
                    process.Close();
                }
                catch (System.ComponentModel.Win32Exception ex)
                {
                    // A Win32Exception comes from Process.Start when the executable cannot be
                    // launched. Both catches log the error and fall through to return recvData.
                    log.Error("Failed to call notification to mc7wps, win32error=" + ex.Message);
                }
                catch (Exception ex)
                {
                    log.Error("Failed to call notification to mc7wps, error=" + ex.Message);
                }
            }
            // This is the joined output, or an empty string after a timeout, ready to be
            // deserialized into Mc7wpsReturn.
            return recvData;
        }
    }
}
