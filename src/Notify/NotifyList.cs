/*
 * Keeps the pending rows of each notify table in memory as typed items, so a pass can pick out one
 * user's items without a query per user. NotifyList asks its subclass's Mcsp query only for rows
 * whose ID is above the highest it has read, builds one item per row through that item type's
 * Read, and keeps the items until NeedRefresh empties the list. Each subclass only names its
 * table's query, and each item type maps that table's columns by name.
 */
using mc7webpush.StgBase;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace mc7webpush.Notify
{
    /// <summary>
    /// The pending rows of one notify table. A Load adds the rows newer than the last ID it read;
    /// after NeedRefresh the next Load reads the table afresh.
    /// </summary>
    abstract class NotifyList<T> where T : NotifyItem, new()
    {
        /// <summary>
        /// Items are held until NeedRefresh, even after their rows are deleted or marked sent in
        /// the database.
        /// </summary>
        List<T> _items = new List<T>();
        /// <summary>
        /// 0 makes the next Load read the whole table, because the queries ask for IDs greater than
        /// this value.
        /// </summary>
        int _lastID = 0;

        /// <summary>
        /// Must return its rows in ascending ID order in Tables[0]. All four Mcsp queries it is
        /// mapped to do this with ORDER BY on the ID.
        /// </summary>
        protected abstract DataSet SelectNewer(SqlConnection conn, Mcsp mcsp, int lastID);

        public int Count
        {
            get { return _items.Count; }
        }

        public void Load(SqlConnection conn, Mcsp mcsp)
        {
            // With _lastID 5 and new rows 6 and 7, both are appended and _lastID becomes 7, so the
            // next Load asks for IDs above 7. If no rows come back, _lastID is left as it was.
            foreach (DataRow dr in SelectNewer(conn, mcsp, _lastID).Tables[0].Rows)
            {
                T item = new T();
                item.Read(dr);
                _items.Add(item);
                // Taking the last row's ID as the highest relies on the ascending order of
                // SelectNewer.
                _lastID = item.ID;
            }
        }

        /// <summary>
        /// The user's items in ID order, as they were loaded.
        /// </summary>
        public T[] Select(Guid duId)
        {
            // Appending in ascending ID order is what gives this order. An unknown user gives an
            // empty array.
            return _items.Where(item => item.DuID == duId).ToArray();
        }

        /// <summary>
        /// Call this after rows have been deleted or updated in the database, so that the dropped
        /// items are not offered again.
        /// </summary>
        public void NeedRefresh()
        {
            _items.Clear();
            _lastID = 0;
        }
    }

    abstract class NotifyItem
    {
        public int ID { get; set; }
        public Guid DuID { get; set; }

        /// <summary>
        /// The row's first column is its ID.
        /// </summary>
        public virtual void Read(DataRow dr)
        {
            // Read by position, so each query must put the table's own ID column first.
            ID = (int)dr[0];
            // Any NULL in a column that is cast here or in the overrides throws
            // InvalidCastException, because DBNull does not cast to the value types or to string.
            DuID = (Guid)dr["du_id"];
        }
    }

    class MailNotifyItem : NotifyItem
    {
        public int MmID { get; set; }
        public string Subject { get; set; }
        public string From { get; set; }
        public DateTime RsTime { get; set; }

        public override void Read(DataRow dr)
        {
            base.Read(dr);
            MmID = (int)dr["mn_mmid"];
            Subject = (string)dr["mn_subject"];
            From = (string)dr["mn_from"];
            RsTime = (DateTime)dr["mn_rstime"];
        }
    }

    class MailNotifyList : NotifyList<MailNotifyItem>
    {
        protected override DataSet SelectNewer(SqlConnection conn, Mcsp mcsp, int lastID)
        {
            return mcsp.WpuMailNotifyListSelect(conn, lastID);
        }
    }

    class AppNotifyItem : NotifyItem
    {
        public string CalName { get; set; }
        public string Subject { get; set; }

        public override void Read(DataRow dr)
        {
            base.Read(dr);
            CalName = (string)dr["cn_calname"];
            Subject = (string)dr["cn_subject"];
        }
    }

    class CalNotifyList : NotifyList<AppNotifyItem>
    {
        protected override DataSet SelectNewer(SqlConnection conn, Mcsp mcsp, int lastID)
        {
            return mcsp.WpuCalendarNotifyListSelect(conn, lastID);
        }
    }

    class BoardNotifyItem : NotifyItem
    {
        public int BtID { get; set; }
        public string BoardName { get; set; }
        public string Writer { get; set; }
        public string Subject { get; set; }
        public int NotifyType { get; set; }

        public override void Read(DataRow dr)
        {
            base.Read(dr);
            BtID = (int)dr["bn_btid"];
            BoardName = (string)dr["bn_boardname"];
            Writer = (string)dr["bn_writer"];
            Subject = (string)dr["bn_subject"];
            NotifyType = (int)dr["bn_notifytype"];
        }
    }

    class BoardNotifyList : NotifyList<BoardNotifyItem>
    {
        protected override DataSet SelectNewer(SqlConnection conn, Mcsp mcsp, int lastID)
        {
            return mcsp.WpuBoardNotifyListSelect(conn, lastID);
        }
    }

    class ApvNotifyItem : NotifyItem
    {
        public int ApdID { get; set; }
        public string Drafter { get; set; }
        public string Subject { get; set; }
        public string Comment { get; set; }
        public int ActType { get; set; }
        public string ActDate { get; set; }
        public string ApvType { get; set; }

        public override void Read(DataRow dr)
        {
            base.Read(dr);
            ApdID = (int)dr["an_apdid"];
            Drafter = (string)dr["an_drafter"];
            Subject = (string)dr["an_subject"];
            Comment = (string)dr["an_comment"];
            ActType = (int)dr["an_acttype"];
            ActDate = (string)dr["an_actdate"];
            ApvType = (string)dr["an_apvtype"];
        }
    }

    class ApvNotifyList : NotifyList<ApvNotifyItem>
    {
        protected override DataSet SelectNewer(SqlConnection conn, Mcsp mcsp, int lastID)
        {
            return mcsp.WpuApvNotifyListSelect(conn, lastID);
        }
    }
}
