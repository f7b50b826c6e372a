namespace DRATAVEL.Network
{
	/// <summary>
	/// Handles a notification that an anchor received an attachment.
	/// </summary>
	public delegate void CubeNotificationEventHandler(object sender, CubeNotificationEventArgs args);
}
