namespace DORLERIA.Notifications
{
    /// <summary>
    /// The receipt status of a stored notification; stored as its integer value and
    /// filtered by name ("seen", "unseen").
    /// </summary>
    public enum NotificationReceiptStatus : int
    {
        /// <summary>
        /// Not yet seen: every new notification record starts here.
        /// </summary>
        Unseen = 0,

        /// <summary>
        /// Seen by the user.
        /// </summary>
        Seen = 1,
    }
}
