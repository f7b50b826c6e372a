using System.Collections.Generic;
using System.Threading.Tasks;

namespace DORLERIA.Notifications
{
    /// <summary>
    /// Keeps the notifications that were captured, with their receipt status.
    /// </summary>
    public interface INotificationStore
    {
        /// <summary>
        /// Reads the stored notifications that match all given filters (Kind, Instance, Status).
        /// </summary>
        Task<INotificationInfo[]> ReadNotifications(IReadOnlyDictionary<string, string> filters = null);

        /// <summary>
        /// Inserts a record for the notification when none with its kind and instance exists.
        /// </summary>
        Task<INotificationInfo> Update(INotificationInfo info);

        /// <summary>
        /// Sets the receipt status of the record with the given kind and instance; true when it changed.
        /// </summary>
        Task<bool> SetReceiptStatus(string kind, string instance, NotificationReceiptStatus status);
    }
}
