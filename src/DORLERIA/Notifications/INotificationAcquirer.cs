using System.Threading.Tasks;

namespace DORLERIA.Notifications
{
    /// <summary>
    /// Translates a raised notification event into the notifications it stands for; registered
    /// with the notification dispatcher.
    /// </summary>
    public interface INotificationAcquirer
    {
        Task<INotificationInfo[]> GetInfo(NotificationEventArgs args);
    }
}
