/*
 * Drives CmdWebPush through the StandIns fixture, which xUnit creates once and shares across every
 * test in the class, so users, rows and config made by one test are still present in the next.
 * Each test adds its rows, then either runs passes or calls a private job of CmdWebPush by
 * reflection, and checks the pushed messages, the rows left behind and the log. Config changes are
 * undone in finally blocks so that a failing test still leaves the shared state the others expect.
 */
using mc7webpush.Notify;
using mc7webpush.StgBase;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace mc7webpush.Tests
{
    /// <summary>
    /// Each job of the service, run as Program runs it against the stand-ins of stubs/.
    /// </summary>
    public class CmdWebPushTests : IClassFixture<StandIns>
    {
        readonly StandIns _s;

        public CmdWebPushTests(StandIns standIns)
        {
            _s = standIns;
        }

        static object Invoke(string method, params object[] args)
        {
            // Each call uses a new CmdWebPush. An exception thrown by the method arrives wrapped
            // in TargetInvocationException.
            return typeof(CmdWebPush).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(new CmdWebPush(), args);
        }

        JObject Single(User user, string ntype)
        {
            // Single throws on zero matches and on more than one, so this also fails if one kind
            // was pushed twice to the user.
            return _s.Messages(user, 4).Single(message => (string)message["ntype"] == ntype);
        }

        [Fact]
        public void StartAndStop_LogsStartAndStopAfterForceExit()
        {
            // Both lines are expected in the log once Pass returns.
            _s.Pass(1);
            string log = _s.Log();
            Assert.Contains("Call sender process: False", log);
            Assert.Contains("Service stopped", log);
        }

        /// <summary>
        /// Each row turns one setting off, either the apply switch or the private key, and the
        /// third value puts it back afterwards.
        /// </summary>
        [Theory]
        [InlineData("WebPushApply", "false", "true")]
        [InlineData("WebPushAppServerPrivateKey", "", StandIns.PrivateKey)]
        public void Idle_SendsNothingAndKeepsTheRows(string name, string value, string restore)
        {
            User user = _s.AddUser();
            _s.AddMail(user, 1, DateTime.Now);
            _s.SetConfig(name, value);
            try
            {
                _s.Pass(11);
            }
            finally
            {
                // Restored in finally so that later tests run with web push enabled even if Pass
                // throws.
                _s.SetConfig(name, restore);
            }
            Assert.Empty(_s.Messages(user, 0));
            // The mail row is still there, so nothing was consumed while the service sent nothing.
            Assert.Equal(1, _s.Count("WpuMailNotifyList", user));
        }

        [Fact]
        public void Mail_OnePushCarriesTheFirstMailAndTheCount()
        {
            User user = _s.MainPass.Value["main"];
            JObject mail = Single(user, "mail");
            Assert.Equal("101", (string)mail["msgid"]);
            // One push for the user's mails, carrying the first mail's id and the number of
            // pending mails, not one push per mail.
            Assert.Equal("2", (string)mail["mailcount"]);
            Assert.Equal(0, _s.Count("WpuMailNotifyList", user));
        }

        [Fact]
        public void Calendar_DueReminderIsBuiltPushedOnceAndMarkedSent()
        {
            User user = _s.MainPass.Value["main"];
            JObject appointment = Single(user, "appointment");
            Assert.Equal("Work", (string)appointment["calname"]);
            Assert.Equal("meeting", (string)appointment["subject"]);
            // Building again after the pass must not add a second row for the same appointment.
            // The count of 1 checks the NOT IN of WpuCalendarNotifyListInsert.
            new CalendarNotifyBuilder().Build();
            Assert.Equal(1, _s.Count("WpuCalendarNotifyList", user));
            // The sent row is updated, not deleted, with cn_sent set to 1.
            Assert.Equal(1, Convert.ToInt32(_s.Sql("SELECT cn_sent FROM WpuCalendarNotifyList WHERE du_id = @id", "@id", user.ID)));
        }

        [Fact]
        public void Board_ArticleIsPushedAndItsRowDeleted()
        {
            User user = _s.MainPass.Value["main"];
            Assert.Equal(1, (int)Single(user, "article")["notifyType"]);
            Assert.Equal(0, _s.Count("WpuBoardNotifyList", user));
        }

        [Fact]
        public void Approval_StepIsPushedAndItsRowDeleted()
        {
            User user = _s.MainPass.Value["main"];
            Assert.Equal(2, (int)Single(user, "approval")["actType"]);
            Assert.Equal(0, _s.Count("WpuApvNotifyList", user));
        }

        [Fact]
        public void GoneSubscription_IsDeleted()
        {
            User user = _s.MainPass.Value["gone"];
            // Waits up to 50 × 200 ms, about ten seconds, for the subscription row to go, instead
            // of expecting it gone as soon as the pass returns.
            for (int i = 0; i < 50 && _s.Count("WpuUserSubscription", user) > 0; i++)
                System.Threading.Thread.Sleep(200);
            Assert.Equal(0, _s.Count("WpuUserSubscription", user));
        }

        [Fact]
        public void NotifyRules_HoldBackOutsideTheWindowAndFlagOneAlwaysSends()
        {
            Dictionary<string, User> users = _s.MainPass.Value;
            foreach (string name in new[] { "inWindow", "always" })
            {
                // Users inside their time window, or with the always-send flag, get their one mail
                // push and lose the row.
                Assert.Single(_s.Messages(users[name], 1));
                Assert.Equal(0, _s.Count("WpuMailNotifyList", users[name]));
            }
            foreach (string name in new[] { "dayOff", "hourOff" })
            {
                // Users outside the window by weekday or by hour get nothing, and their row waits
                // for a later pass.
                Assert.Empty(_s.Messages(users[name], 0));
                Assert.Equal(1, _s.Count("WpuMailNotifyList", users[name]));
            }
        }

        [Fact]
        public void ChildProcess_EachKindGoesThroughMc7wps()
        {
            User user = _s.AddUser();
            _s.AddEachKind(user);
            // The switch is a public static field, so it is flipped directly and set back in
            // finally to keep the other tests on the in-process sender.
            Mcsp.WebPushCallSenderProcess = true;
            try
            {
                _s.Pass(22);
            }
            finally
            {
                Mcsp.WebPushCallSenderProcess = false;
            }
            // Sorting makes the check independent of the order in which the kinds were sent.
            Assert.Equal(new[] { "appointment", "approval", "article", "mail" }, _s.Messages(user, 4).Select(message => (string)message["ntype"]).OrderBy(ntype => ntype));
            // Only the child-process job logs the mail's id before its count.
            Assert.Contains("msg id=101, msg count=2", _s.Log());
        }

        [Fact]
        public void OldSchema_RunsMailAlone()
        {
            User user = _s.AddUser();
            _s.AddMail(user, 1, DateTime.Now);
            _s.AddBoard(user, DateTime.Now);
            // Below 754 only mail runs, so the board row is neither pushed nor deleted.
            _s.SetConfig("SchemaVersion", "753");
            try
            {
                _s.Pass(11);
            }
            finally
            {
                _s.SetConfig("SchemaVersion", "754");
            }
            Assert.Equal("mail", (string)_s.Messages(user, 1).Single()["ntype"]);
            Assert.Equal(1, _s.Count("WpuBoardNotifyList", user));
        }

        [Fact]
        public void Cleanup_DeletesRowsOlderThanADayAndBelow754OnlyMail()
        {
            User user = _s.AddUser();
            foreach (DateTime time in new[] { DateTime.Now.AddDays(-2), DateTime.Now.AddHours(-1) })
            {
                _s.AddMail(user, 1, time);
                _s.AddBoard(user, time);
                _s.AddApv(user, time);
                // A calendar row already marked sent, stamped with the same time as the other
                // kinds.
                _s.Insert("WpuCalendarNotifyList", "@ca_id", 0, "@du_id", user.ID, "@cn_calname", "Work", "@cn_subject", "meeting", "@cn_sent", 1, "@cn_time", time);
            }
            // Setting the cached field skips the database read in Mcsp.SchemaVersion, because the
            // getter returns any nonzero value as it is.
            Mcsp._schemaVersion = 753;
            Invoke("DeleteOldNotifyData", new Mcsp());
            // At 753 only the two-day-old mail row is removed. Both board rows stay.
            Assert.Equal(1, _s.Count("WpuMailNotifyList", user));
            Assert.Equal(2, _s.Count("WpuBoardNotifyList", user));
            Mcsp._schemaVersion = 754;
            Invoke("DeleteOldNotifyData", new Mcsp());
            // At 754 each table loses its two-day-old row and keeps its one-hour-old row, matching
            // the one-day cutoff.
            foreach (string table in new[] { "WpuMailNotifyList", "WpuCalendarNotifyList", "WpuBoardNotifyList", "WpuApvNotifyList" })
                Assert.Equal(1, _s.Count(table, user));
        }

        [Fact]
        public void Daily_LicenceCheckFailsWhenUnsetAndOldLogFilesAreRemoved()
        {
            // With no licence set up, the check reports invalid.
            Assert.False((bool)Invoke("CheckValidLicense"));
            Directory.CreateDirectory(LogWriter.LogFolder);
            string oldLog = Path.Combine(LogWriter.LogFolder, "mc7webpush_20200101.log");
            string newLog = Path.Combine(LogWriter.LogFolder, "recent.log");
            File.WriteAllText(oldLog, "");
            File.WriteAllText(newLog, "");
            // 40 days is past the 30-day limit. The new file stays although its name follows no
            // date pattern, because removal goes by last write time.
            File.SetLastWriteTime(oldLog, DateTime.Now.AddDays(-40));
            LogWriter.RemoveOldLogFiles();
            Assert.False(File.Exists(oldLog));
            Assert.True(File.Exists(newLog));
            File.Delete(newLog);
        }

        [Fact]
        public void UnreachableDatabase_IsLoggedAndTheServiceGoesOn()
        {
            string connString = Mcsp.ConnString;
            // The short connect timeout makes each failed open end quickly, so the two passes
            // finish soon.
            Mcsp.ConnString = "Data Source=127.0.0.1," + StandIns.FreePort() + ";Connect Timeout=2;Encrypt=false";
            try
            {
                _s.Pass(2);
                // A database error counts as a valid licence.
                Assert.True((bool)Invoke("CheckValidLicense"));
            }
            finally
            {
                // Restored in finally because ConnString is static and shared with every later
                // test.
                Mcsp.ConnString = connString;
            }
            string log = _s.Log();
            Assert.Contains("CmdWebPush.Run:DB", log);
            Assert.Contains("Server key for web push service does not exist", log);
            Assert.Contains("Service stopped", log);

            // A restart before the first reload: the pooled connection fails the reload, and the
            // mail that a new connection loads waits for the next reload.
            User user = _s.AddUser();
            _s.AddMail(user, 1, DateTime.Now);
            // Emptying the pools means the passes below begin with connections opened to the
            // running database.
            System.Data.SqlClient.SqlConnection.ClearAllPools();
            // The timer fires once, three seconds into the passes, and disposing it at the end of
            // the using stops it if it has not yet fired.
            using (new System.Threading.Timer(state => _s.RestartDatabase(), null, 3000, System.Threading.Timeout.Infinite))
                _s.Pass(22);
            // The mail still goes out exactly once, so the service came through the restart.
            Assert.Single(_s.Messages(user, 1));
            Assert.Contains("Service stopped", _s.Log());
        }
    }
}
