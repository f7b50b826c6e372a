using System;

namespace DORLERIA.Notifications
{
    /// <summary>
    /// Base class for use with notifications dispatched by the DORLERIA notification subsystem.
    /// </summary>
    public class NotificationEventArgs
    {
        /// <summary>
        /// Indentifies the notification source (first filter token).
        /// </summary>
        public string Kind { get; }
        
        /// <summary>
        /// Can be an arbitrary object (notification class instance) or a simple enum (to identify a specific instance).
        /// </summary>
        public object Instance { get; }

        /// <summary>
        /// Carries a parameter describing notification content. Interpretation unique to the Acquirer.
        /// </summary>
        public object Content { get; }

        public DateTime EventTime { get;  }

        /// <summary>
        /// EventTime is stamped in UTC when the arguments are created, not when the notification is
        /// processed.
        /// </summary>
        public NotificationEventArgs(string kind, object instance = null, object content = null)
        {
            EventTime = DateTime.UtcNow;

            Kind = kind ?? throw new ArgumentNullException(nameof(kind));
            Instance = instance;
            Content = content;
        }
    }
}
