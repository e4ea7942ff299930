using mc7webpush.StgBase;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace mc7webpush.Tests
{
    /// <summary>
    /// ID is written as du_id in every seeded row, and ClientHash is the push server's handle for
    /// the subscription, used to expire it and to fetch its messages.
    /// </summary>
    public class User
    {
        public Guid ID;
        public string ClientHash;
    }

    /// <summary>
    /// The stand-ins of stubs/ on free loopback ports, a new database, and what the tests seed and read.
    /// </summary>
    public class StandIns : IDisposable
    {
        public const string PrivateKey = "CuclXqIVKPAA0ORLd3dwafud6K95b4qekErxVanEx2E";
        const string PublicKey = "BHtm4P8Fl5ga1XzGbsxQdsaiYV1JUAK8-yL1bpo2R5g2-gjbca48HvgrKsCF_Afu77ixpehTDLDsLrzHPBjU_VM";
        readonly List<Process> _processes = new List<Process>();
        readonly HttpClient _http = new HttpClient();
        readonly string _pushUrl;
        readonly int _sqlPort;
        /// <summary>
        /// Reading Value the first time runs RunMainPass once, and later readers get the same users
        /// and the database state that pass left.
        /// </summary>
        public readonly Lazy<Dictionary<string, User>> MainPass;

        public StandIns()
        {
            // Walks up from the output folder until it reaches the folder holding mc7webpush.slnx.
            // TrimEnd drops a trailing slash so GetDirectoryName removes a real segment.
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "mc7webpush.slnx")))
                root = Path.GetDirectoryName(root.TrimEnd('/'));
            string stubs = Path.Combine(root, "stubs");
            // Takes the first tds.dll found at any depth under the bin folder. After the port it
            // passes a fresh temporary database file and the schema path.
            _sqlPort = Start("dotnet", Directory.GetFiles(Path.Combine(stubs, "tds", "bin"), "tds.dll", SearchOption.AllDirectories)[0],
                             Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db"), Path.Combine(root, "src", "StgBase", "schema.sql"));
            // The URL ends in a slash so request paths such as "subscribe" can be appended
            // directly.
            _pushUrl = "http://127.0.0.1:" + Start("node", Path.Combine(stubs, "node_modules", "web-push-testing", "src", "bin", "server.js")) + "/";
            Mcsp.ConnString = "Data Source=127.0.0.1," + _sqlPort + ";Initial Catalog=mc7;User ID=mc7;Password=mc7;Encrypt=false";
            // Relative paths resolve from the test output folder rather than from wherever the
            // runner started.
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            // ConnString must be set before this, since SetConfig writes through Sql.
            SetConfig("WebPushAppServerPublicKey", PublicKey);
            SetConfig("WebPushAppServerPrivateKey", PrivateKey);
            SetConfig("WebPushApply", "true");
            MainPass = new Lazy<Dictionary<string, User>>(RunMainPass);
        }

        public static int FreePort()
        {
            // Port 0 lets the operating system choose a free port, which is read back and released
            // for the child process to bind.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        int Start(string program, string file, params string[] args)
        {
            int port = FreePort();
            // Every argument is quoted, in the order file, port, then the rest, for example
            // "server.js" "5123".
            string arguments = String.Join(" ", new[] { file, port.ToString() }.Concat(args).Select(a => "\"" + a + "\""));
            return Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false }, port);
        }

        /// <summary>
        /// Starts the process and waits until it listens on port.
        /// </summary>
        int Start(ProcessStartInfo startInfo, int port)
        {
            _processes.Add(Process.Start(startInfo));
            // The filter lets 100 failed connects through, about 20 seconds at 200 ms each; the
            // 101st failure throws out of the constructor.
            for (int i = 0; ; i++)
            {
                try
                {
                    new TcpClient("127.0.0.1", port).Close();
                    return port;
                }
                catch (SocketException) when (i < 100)
                {
                    Thread.Sleep(200);
                }
            }
        }

        /// <summary>
        /// Stops the database stand-in and starts it again on its port over the same file.
        /// </summary>
        public void RestartDatabase()
        {
            // The database is the only process started with "dotnet"; Single throws unless there
            // is exactly one. Reusing its StartInfo keeps the same port and database file.
            Process database = _processes.Single(process => process.StartInfo.FileName == "dotnet");
            database.Kill();
            database.WaitForExit();
            _processes.Remove(database);
            Start(database.StartInfo, _sqlPort);
        }

        public void Dispose()
        {
            foreach (Process process in _processes)
                process.Kill();
        }

        /// <summary>
        /// One pass of the service as Program runs it, stopped with forceExit after the given seconds.
        /// </summary>
        public void Pass(int seconds)
        {
            // Both statics outlive a pass in this process, so they are reset before each new run.
            Mcsp._schemaVersion = 0;
            Program.forceExit = false;
            Thread run = new Thread(new CmdWebPush().Run);
            run.Start();
            // The pass lasts these seconds plus however long Run takes to see forceExit; Join
            // waits for that.
            Thread.Sleep(seconds * 1000);
            Program.forceExit = true;
            run.Join();
        }

        /// <summary>
        /// The log of the latest pass.
        /// </summary>
        public string Log()
        {
            // Picks the most recently written log. ReadWrite sharing lets the file open while
            // another writer still has it open.
            string file = Directory.GetFiles(LogWriter.LogFolder, "*.log").OrderBy(f => File.GetLastWriteTime(f)).Last();
            using (StreamReader reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                string log = reader.ReadToEnd();
                // Keeps only the text from the last "Service started"; if the text is absent,
                // Substring throws.
                return log.Substring(log.LastIndexOf("Service started"));
            }
        }

        public object Sql(string sql, params object[] args)
        {
            // Opens a new connection per call and returns the first column of the first row, or
            // null when there is none.
            using (SqlConnection conn = new SqlConnection(Mcsp.ConnString))
            {
                conn.Open();
                return Mcsp.Command(conn, sql, args).ExecuteScalar();
            }
        }

        /// <summary>
        /// Inserts a row; args are pairs of "@column" and value.
        /// </summary>
        public void Insert(string table, params object[] args)
        {
            // Keeps the even-indexed names without their "@". For example ("@du_id", id,
            // "@du_email", mail) gives "INSERT INTO T (du_id, du_email) VALUES (@du_id,
            // @du_email)", and all of args goes on as name and value pairs.
            string[] columns = args.Where((arg, i) => i % 2 == 0).Select(arg => ((string)arg).Substring(1)).ToArray();
            Sql("INSERT INTO " + table + " (" + String.Join(", ", columns) + ") VALUES (@" + String.Join(", @", columns) + ")", args);
        }

        public int Count(string table, User user)
        {
            return Convert.ToInt32(Sql("SELECT COUNT(*) FROM " + table + " WHERE du_id = @id", "@id", user.ID));
        }

        public void SetConfig(string name, string value)
        {
            // Deleting first leaves one row per name however often a name is set.
            Sql("DELETE FROM McGlobalConfig WHERE gc_name = @name", "@name", name);
            Insert("McGlobalConfig", "@gc_name", name, "@gc_value", value);
        }

        JObject Post(string path, JObject body)
        {
            // Blocks on the request and parses the response body as JSON.
            HttpResponseMessage response = _http.PostAsync(_pushUrl + path, new StringContent(body.ToString(), Encoding.UTF8, "application/json")).Result;
            return JObject.Parse(response.Content.ReadAsStringAsync().Result);
        }

        /// <summary>
        /// A user with a subscription made at the push service and stored in WpuUserSubscription.
        /// </summary>
        public User AddUser()
        {
            // The subscription is made for the same public key the service is configured with, and
            // its data object is stored as compact JSON.
            JObject subscription = (JObject)Post("subscribe", new JObject { ["applicationServerKey"] = PublicKey, ["userVisibleOnly"] = "true" })["data"];
            User user = new User { ID = Guid.NewGuid(), ClientHash = (string)subscription["clientHash"] };
            // The DirUser row is written before the subscription row that names the same du_id.
            Insert("DirUser", "@du_id", user.ID, "@du_email", user.ID + "@example.com");
            Insert("WpuUserSubscription", "@du_id", user.ID, "@ud_subscription", subscription.ToString(Formatting.None));
            return user;
        }

        public void ExpireSubscription(User user)
        {
            _http.PostAsync(_pushUrl + "expire-subscription/" + user.ClientHash, null).Wait();
        }

        /// <summary>
        /// The decrypted messages the push service holds for the user, once there are at least count.
        /// </summary>
        public List<JObject> Messages(User user, int count)
        {
            // Polls up to 51 times, 300 ms apart, about 15 seconds. After that it returns what is
            // there, which may be fewer than count.
            for (int i = 0; ; i++)
            {
                JArray messages = (JArray)Post("get-notifications", new JObject { ["clientHash"] = user.ClientHash })["data"]["messages"];
                if (messages.Count >= count || i == 50)
                    return messages.Select(message => JObject.Parse((string)message)).ToList();
                Thread.Sleep(300);
            }
        }

        public void AddMail(User user, int mmId, DateTime time)
        {
            // The subject is "mail " plus mmId, and mn_rstime and mn_time share the same time.
            Insert("WpuMailNotifyList", "@du_id", user.ID, "@mn_mmid", mmId, "@mn_subject", "mail " + mmId, "@mn_from", "from@example.com", "@mn_rstime", time, "@mn_time", time);
        }

        public void AddBoard(User user, DateTime time)
        {
            Insert("WpuBoardNotifyList", "@du_id", user.ID, "@bn_btid", 7, "@bn_boardname", "Notice", "@bn_writer", "writer", "@bn_subject", "article", "@bn_notifytype", 1, "@bn_time", time);
        }

        public void AddApv(User user, DateTime time)
        {
            Insert("WpuApvNotifyList", "@du_id", user.ID, "@an_apdid", 9, "@an_drafter", "drafter", "@an_subject", "document", "@an_comment", "comment",
                   "@an_acttype", 2, "@an_actdate", "2026-12-13", "@an_apvtype", "normal", "@an_time", time);
        }

        /// <summary>
        /// Two mails, an article, an approval step and an appointment whose reminder is due.
        /// </summary>
        public void AddEachKind(User user)
        {
            AddMail(user, 101, DateTime.Now);
            AddMail(user, 102, DateTime.Now);
            AddBoard(user, DateTime.Now);
            AddApv(user, DateTime.Now);
            // The reminder time is a minute in the past, so it is already due when the pass
            // starts.
            Insert("CalAppointment", "@du_id", user.ID, "@ca_calname", "Work", "@ca_subject", "meeting", "@ca_remindtime", DateTime.Now.AddMinutes(-1));
        }

        void AddRule(User user, int flag, int weekday, TimeSpan begin, TimeSpan end)
        {
            // The offset and both window bounds are stored as TimeSpan ticks.
            Insert("WpuUserNotifyRule", "@du_id", user.ID, "@ur_flag", flag, "@ur_utcoffset", TimeSpan.FromHours(9).Ticks, "@ur_weekday", weekday,
                   "@ur_begintime", begin.Ticks, "@ur_endtime", end.Ticks);
        }

        /// <summary>
        /// One pass of about 21 seconds that the tests of mail, calendar, board, approval, gone
        /// subscriptions and notify rules share. The rules are in UTC+9.
        /// </summary>
        Dictionary<string, User> RunMainPass()
        {
            // Each of the six users gets its own subscription at the push server.
            Dictionary<string, User> users = new[] { "main", "gone", "dayOff", "hourOff", "inWindow", "always" }.ToDictionary(name => name, name => AddUser());
            AddEachKind(users["main"]);
            ExpireSubscription(users["gone"]);
            // Every user after the first key gets one mail with mmId 1, so each rule user has
            // something to send or hold back.
            foreach (string name in users.Keys.Skip(1))
                AddMail(users[name], 1, DateTime.Now);
            // The current time in UTC+9, matching the ur_utcoffset each rule stores.
            DateTime local = DateTime.UtcNow.AddHours(9);
            // 127 sets seven weekday bits, and today's bit is cleared over a whole-day window. For
            // example, Wednesday is DayOfWeek 3, giving 127 & ~8 = 119.
            AddRule(users["dayOff"], 0, 127 & ~(1 << (int)local.DayOfWeek), TimeSpan.Zero, TimeSpan.FromDays(1));
            // Every day is allowed, but the window opens two hours from now and closes at three.
            AddRule(users["hourOff"], 0, 127, local.TimeOfDay.Add(TimeSpan.FromHours(2)), local.TimeOfDay.Add(TimeSpan.FromHours(3)));
            // The window runs from one hour before now to one hour after.
            AddRule(users["inWindow"], 0, 127, local.TimeOfDay.Add(TimeSpan.FromHours(-1)), local.TimeOfDay.Add(TimeSpan.FromHours(1)));
            AddRule(users["always"], 1, 0, TimeSpan.Zero, TimeSpan.Zero);
            Pass(22);
            return users;
        }
    }
}
