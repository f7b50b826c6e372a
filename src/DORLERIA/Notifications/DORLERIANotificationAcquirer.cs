/*
 * Answers notification info requests with one default entry that wraps the incoming event
 * arguments. The constructor rejects a null collection manager. GetInfo logs a restraint-level
 * message on every call and returns an already-completed task holding a one-element array.
 */
using System;
using System.Threading.Tasks;
using Common;
using DORLERIA.Security;
using DORLERIA.Diagnostics;
using DORLERIA.Notifications.Abstract;

namespace DORLERIA.Notifications
{
    public class DORLERIANotificationAcquirer : INotificationAcquirer
    {
        public DORLERIANotificationAcquirer(ICollectionManager collections)
        { this.Collections = collections ?? throw new ArgumentNullException("collections"); }

        public ICollectionManager Collections { get; }

        public Task<INotificationInfo[]> GetInfo(NotificationEventArgs args)
        {
            Log.Restraint("U5092-14: TODO: GetInfo({0})!", args.Kind);
            INotificationInfo info = new DefaultNotificationInfo(args);
            return Task.FromResult(new INotificationInfo[] { info });
        }
        /// <summary>
        /// Adds no members of its own; it only passes the event arguments through to
        /// NotificationInfoBase.
        /// </summary>
        private class DefaultNotificationInfo : NotificationInfoBase
        {
            public DefaultNotificationInfo(NotificationEventArgs args) : base(args)
            {
            }
        }
    }
}
