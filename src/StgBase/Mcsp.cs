/*
 * Runs every SQL statement of the service through Command, which binds name/value pairs as
 * parameters on a connection the caller has already opened. Select fills a DataSet and Execute
 * runs a non-query. The four notify tables are read upward from a last seen ID, cleared after
 * sending by comma-separated ID lists, and trimmed of rows older than a day. ConnString and the
 * sender-process switch are read from the application config when the type is first used.
 * SchemaVersion is the only member that opens its own connection.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;

namespace mc7webpush.StgBase
{
    /// <summary>
    /// The data layer: plain SQL over the connection it is given, values always as parameters.
    /// </summary>
    class Mcsp
    {
        /// <summary>
        /// A config with no "mc7" connection string makes this initializer throw, so the first use
        /// of Mcsp fails with a TypeInitializationException. The field is public and writable, so
        /// it can be pointed at another server.
        /// </summary>
        public static string ConnString = ConfigurationManager.ConnectionStrings["mc7"].ConnectionString;
        /// <summary>
        /// Only the exact lowercase "true" enables the switch. "True" or a missing key leaves it
        /// false.
        /// </summary>
        public static bool WebPushCallSenderProcess = ConfigurationManager.AppSettings["WebPushCallSenderProcess"] == "true";
        /// <summary>
        /// 0 means not read yet. Any other value is returned without asking the database again.
        /// </summary>
        internal static int _schemaVersion = 0;

        /// <summary>
        /// The database's schema version, read from the global config on first use. While the
        /// database can't be read it is 0, and it is read again on the next use.
        /// </summary>
        public static int SchemaVersion
        {
            get
            {
                // A stored value that is missing, is not a number, or is 0 leaves the field at 0,
                // so every use retries the read.
                if (_schemaVersion == 0)
                {
                    using (SqlConnection conn = new SqlConnection(ConnString))
                    {
                        try
                        {
                            conn.Open();
                            // TryParse writes 0 when it fails, so a bad value never leaves an
                            // older cached number behind.
                            Int32.TryParse(new Mcsp().McGlobalConfigGetValue(conn, "SchemaVersion"), out _schemaVersion);
                        }
                        catch (SqlException)
                        {
                        }
                    }
                }
                return _schemaVersion;
            }
        }

        internal static SqlCommand Command(SqlConnection conn, string sql, object[] args)
        {
            SqlCommand cmd = new SqlCommand(sql, conn);
            for (int i = 0; i < args.Length; i += 2)
                cmd.Parameters.AddWithValue((string)args[i], args[i + 1]);
            return cmd;
        }

        static DataSet Select(SqlConnection conn, string sql, params object[] args)
        {
            DataSet ds = new DataSet();
            // Fill adds one table per result set, and callers read Tables[0].
            new SqlDataAdapter(Command(conn, sql, args)).Fill(ds);
            return ds;
        }

        static void Execute(SqlConnection conn, string sql, params object[] args)
        {
            Command(conn, sql, args).ExecuteNonQuery();
        }

        /// <summary>
        /// Runs sql once for each ID of keyIDs, the comma-separated list that CmdWebPush builds.
        /// </summary>
        static void ExecuteForIDs(SqlConnection conn, string sql, string keyIDs)
        {
            // "3,5" runs the statement twice, once with @id 3 and once with @id 5. Each ID is its
            // own statement with no transaction, so a failure partway through keeps the earlier
            // changes. An empty item, as from an empty string, makes Int32.Parse throw
            // FormatException.
            foreach (string id in keyIDs.Split(','))
                Execute(conn, sql, "@id", Int32.Parse(id));
        }

        public string McGlobalConfigGetValue(SqlConnection conn, string name)
        {
            // ExecuteScalar gives null when no row matches, which is returned as "".
            object value = Command(conn, "SELECT gc_value FROM McGlobalConfig WHERE gc_name = @name", new object[] { "@name", name }).ExecuteScalar();
            return value == null ? "" : (string)value;
        }

        public DataSet WpuUserSubscriptionSelect(SqlConnection conn)
        {
            return Select(conn, "SELECT s.ud_id, s.du_id, s.ud_subscription, u.du_email FROM WpuUserSubscription s JOIN DirUser u ON u.du_id = s.du_id ORDER BY s.ud_id");
        }

        public DataSet WpuUserNotifyRuleSelect(SqlConnection conn)
        {
            return Select(conn, "SELECT du_id, ur_flag, ur_utcoffset, ur_weekday, ur_begintime, ur_endtime FROM WpuUserNotifyRule");
        }

        public void WpuUserSubscriptionDelete(SqlConnection conn, int id)
        {
            Execute(conn, "DELETE FROM WpuUserSubscription WHERE ud_id = @id", "@id", id);
        }

        public DataSet WpuMailNotifyListSelect(SqlConnection conn, int lastID)
        {
            return Select(conn, "SELECT mn_id, du_id, mn_mmid, mn_subject, mn_from, mn_rstime FROM WpuMailNotifyList WHERE mn_id > @id ORDER BY mn_id", "@id", lastID);
        }

        public DataSet WpuCalendarNotifyListSelect(SqlConnection conn, int lastID)
        {
            // Calendar rows are marked sent instead of deleted, so cn_sent = 0 is what keeps sent
            // rows out of later loads.
            return Select(conn, "SELECT cn_id, du_id, cn_calname, cn_subject FROM WpuCalendarNotifyList WHERE cn_sent = 0 AND cn_id > @id ORDER BY cn_id", "@id", lastID);
        }

        public DataSet WpuBoardNotifyListSelect(SqlConnection conn, int lastID)
        {
            return Select(conn, "SELECT bn_id, du_id, bn_btid, bn_boardname, bn_writer, bn_subject, bn_notifytype FROM WpuBoardNotifyList WHERE bn_id > @id ORDER BY bn_id", "@id", lastID);
        }

        public DataSet WpuApvNotifyListSelect(SqlConnection conn, int lastID)
        {
            return Select(conn, "SELECT an_id, du_id, an_apdid, an_drafter, an_subject, an_comment, an_acttype, an_actdate, an_apvtype FROM WpuApvNotifyList WHERE an_id > @id ORDER BY an_id", "@id", lastID);
        }

        public void WpuMailNotifyListDelete(SqlConnection conn, string keyIDs)
        {
            ExecuteForIDs(conn, "DELETE FROM WpuMailNotifyList WHERE mn_id = @id", keyIDs);
        }

        public void WpuCalendarNotifyListUpdate(SqlConnection conn, string keyIDs)
        {
            ExecuteForIDs(conn, "UPDATE WpuCalendarNotifyList SET cn_sent = 1 WHERE cn_id = @id", keyIDs);
        }

        public void WpuBoardNotifyListDelete(SqlConnection conn, string keyIDs)
        {
            ExecuteForIDs(conn, "DELETE FROM WpuBoardNotifyList WHERE bn_id = @id", keyIDs);
        }

        public void WpuApvNotifyListDelete(SqlConnection conn, string keyIDs)
        {
            ExecuteForIDs(conn, "DELETE FROM WpuApvNotifyList WHERE an_id = @id", keyIDs);
        }

        /// <summary>
        /// Adds a calendar notify row for each appointment whose reminder time has come within the
        /// last day and that has no notify row yet.
        /// </summary>
        public void WpuCalendarNotifyListInsert(SqlConnection conn, DateTime now)
        {
            // A reminder qualifies when it falls after now minus one day and at or before now.
            // cn_time records now, and the reminder time is never later than that. By the time
            // DeleteOld removes the row, more than a day after cn_time, the reminder is already
            // outside the window, so the NOT IN check and the window together keep an appointment
            // from getting a second row.
            Execute(conn, "INSERT INTO WpuCalendarNotifyList (ca_id, du_id, cn_calname, cn_subject, cn_sent, cn_time) " +
                          "SELECT ca_id, du_id, ca_calname, ca_subject, 0, @now FROM CalAppointment " +
                          "WHERE ca_remindtime <= @now AND ca_remindtime > @from AND ca_id NOT IN (SELECT ca_id FROM WpuCalendarNotifyList)",
                          "@now", now, "@from", now.AddDays(-1));
        }

        public void WpuMailNotifyListDeleteOld(SqlConnection conn)
        {
            // The cutoff is 24 hours before the local time of the call. The other three DeleteOld
            // methods use the same cutoff on their own time columns.
            Execute(conn, "DELETE FROM WpuMailNotifyList WHERE mn_time < @time", "@time", DateTime.Now.AddDays(-1));
        }

        public void WpuCalendarNotifyListDeleteOld(SqlConnection conn)
        {
            Execute(conn, "DELETE FROM WpuCalendarNotifyList WHERE cn_time < @time", "@time", DateTime.Now.AddDays(-1));
        }

        public void WpuBoardNotifyListDeleteOld(SqlConnection conn)
        {
            Execute(conn, "DELETE FROM WpuBoardNotifyList WHERE bn_time < @time", "@time", DateTime.Now.AddDays(-1));
        }

        public void WpuApvNotifyListDeleteOld(SqlConnection conn)
        {
            Execute(conn, "DELETE FROM WpuApvNotifyList WHERE an_time < @time", "@time", DateTime.Now.AddDays(-1));
        }
    }
}
