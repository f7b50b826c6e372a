/*
 * Gives INotificationInfo implementations a common base. The constructor copies kind, instance,
 * content and event time from raised NotificationEventArgs. The virtual header, body, actions,
 * parameters, status and capture flag return defaults unless a derived class overrides them.
 */
using System;

namespace DORLERIA.Notifications.Abstract
{
    /// <summary>
    /// Base implementation of INotificationInfo built from raised notification event arguments.
    /// </summary>
    public abstract class NotificationInfoBase : INotificationInfo
    {
        #region required properties

        public string Kind { get; }

        public string Instance { get; }

        public string Content { get; }

        public DateTime EventTime { get; }
        #endregion

        #region derived class properties

        public virtual string Header { get; }

        public virtual string Body { get; }

        public virtual string Actions { get; }

        public virtual object Parameters { get; }

        public virtual NotificationReceiptStatus Status { get; }

        public virtual bool ShouldCapture { get; }
        #endregion

        public NotificationInfoBase(NotificationEventArgs args)
        {
            Kind = args.Kind;
            // The as-casts keep only string values, so an instance or content of any other type,
            // such as an enum, is stored as null.
            Instance = args.Instance as string;
            Content = args.Content as string;
            EventTime = args.EventTime;
        }

        /// <summary>
        /// Reports the runtime type name, so a derived class shows its own name.
        /// </summary>
        public override string ToString() => GetType().Name;
    }
}
