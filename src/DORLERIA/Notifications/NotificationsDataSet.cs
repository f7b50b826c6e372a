using System.Data;
using DORLERIA.Notifications.Tables;

namespace DORLERIA.Notifications
{
    /// <summary>
    /// Defines the structure of the notifications data set: a single Notifications table.
    /// </summary>
    public class NotificationsDataSet : DataSet
    {
        /// <summary>
        /// The notification records.
        /// </summary>
        public NotificationTable Notifications { get; }

        /// <summary>
        /// Create a blank notifications data set.
        /// </summary>
        public NotificationsDataSet() : base("NotificationsDataSet")
        {
            // The table is created and attached once, so Notifications always refers to the table
            // inside this set.
            Tables.Add(Notifications = new NotificationTable());
        }
    }
}
