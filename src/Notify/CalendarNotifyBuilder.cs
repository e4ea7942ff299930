using mc7webpush.StgBase;
using log4net;
using System;
using System.Data.SqlClient;

namespace mc7webpush.Notify
{
    /// <summary>
    /// Turns the appointment reminders that have come due into calendar notify rows, once each.
    /// </summary>
    class CalendarNotifyBuilder
    {
        public void Build()
        {
            Mcsp mcsp = new Mcsp();
            using (SqlConnection conn = new SqlConnection(Mcsp.ConnString))
            {
                try
                {
                    conn.Open();
                    mcsp.WpuCalendarNotifyListInsert(conn, DateTime.Now);
                }
                catch (SqlException ex)
                {
                    LogManager.GetLogger(GetType()).Error("CalendarNotifyBuilder.Build:DB " + ex.Message);
                }
            }
        }
    }
}
