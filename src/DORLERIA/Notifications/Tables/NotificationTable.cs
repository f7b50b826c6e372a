using System;
using System.Data;

namespace DORLERIA.Notifications.Tables
{
    /// <summary>
    /// Holds notification records keyed by event kind and instance.
    /// </summary>
    public class NotificationTable : DataTable
    {
        #region constructors and intializers

        /// <summary>
        /// Create a blank notifications table.
        /// </summary>
        public NotificationTable() : base("Notifications")
        {
            // EventKind may not be null; a null Instance is stored as an empty string, and together
            // they form the primary key.
            var eventKindColumn = Columns.Add("EventKind", typeof(string));
            eventKindColumn.AllowDBNull = false;
            var instanceColumn = Columns.Add("Instance", typeof(string));
            Columns.Add("Content", typeof(string));
            Columns.Add("EventTime", typeof(DateTime));
            // The column is typed as the enum, so values stored and read back cast directly to
            // NotificationReceiptStatus.
            var receiptStatusColumn = Columns.Add("ReceiptStatus", typeof(NotificationReceiptStatus));
            receiptStatusColumn.AllowDBNull = false;
            Columns.Add("ReceiptTime", typeof(DateTime));
            Columns.Add("Header", typeof(string));
            Columns.Add("Body", typeof(string));
            Columns.Add("Actions", typeof(string));

            // Define primary key for fast finds and bind filters:
            PrimaryKey = new DataColumn[] { eventKindColumn, instanceColumn };
        }
        #endregion
        #region public utility methods

        /// <summary>
        /// Add a new notification record to the table.
        /// </summary>
        public DataRow AddNotification(string eventKind, string instance, string content, DateTime eventTime, string receiptStatus)
        {
            var row = NewRow();

            row["EventKind"] = eventKind;
            row["Instance"] = instance ?? string.Empty;
            row["Content"] = content;
            row["EventTime"] = eventTime;
            // The string status is parsed to the enum before it is assigned to the enum-typed
            // column.
            row["ReceiptStatus"] = Enum.Parse(typeof(NotificationReceiptStatus), receiptStatus);

            Rows.Add(row);

            return row;
        }
        #endregion
    }
}
