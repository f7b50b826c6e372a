namespace DORLERIA.Notifications
{
    /// <summary>
    /// Receives a notification once it was acquired as an <see cref="INotificationInfo"/>.
    /// </summary>
    public delegate void NotificationInfoHandler(object sender, INotificationInfo info);
}
