using System;

namespace DORLERIA.Notifications
{
    /// <summary>
    /// One notification as acquired from a raised event or read back from the notification store:
    /// what it is about (kind, instance, content, time) and how it is shown (header, body, actions).
    /// </summary>
    public interface INotificationInfo
    {
        string Kind { get; }

        string Instance { get; }

        string Content { get; }

        DateTime EventTime { get; }

        string Header { get; }

        string Body { get; }

        string Actions { get; }

        /// <summary>
        /// Parameters that go with the notification's actions, or null.
        /// </summary>
        object Parameters { get; }

        /// <summary>
        /// Whether the notification has been seen.
        /// </summary>
        NotificationReceiptStatus Status { get; }

        /// <summary>
        /// True where the notification is to be kept in the notification store.
        /// </summary>
        bool ShouldCapture { get; }
    }
}
