using System;
using System.Threading.Tasks;

using DORLERIA.Notifications;

namespace DORLERIA.Publications
{
    /// <summary>
    /// A repository service that calls back registered listeners when something happens under an anchor key
    /// (a publication, a message channel, a distributed lock).
    /// </summary>
    public interface INotificationService
        : IDisposable
    {
        /// <summary>
        /// Registers <paramref name="callback"/> for the notifications of <paramref name="anchorkey"/>.
        /// </summary>
        Task RegisterListener(byte[] anchorkey, NotificationEventHandler callback);

        /// <summary>
        /// Removes a callback registered with <see cref="RegisterListener"/>.
        /// </summary>
        void UnRegisterListener(byte[] anchorkey, NotificationEventHandler callback);
    }
}
