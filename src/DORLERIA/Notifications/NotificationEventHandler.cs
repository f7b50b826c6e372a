namespace DORLERIA.Notifications
{
    /// <summary>
    /// Receives a raised notification event as it was raised.
    /// </summary>
    public delegate void NotificationEventHandler(object sender, NotificationEventArgs args);
}
