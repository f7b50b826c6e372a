namespace DRATAVEL.Network
{
	/// <summary>
	/// Server side end of one notification connection of a user; the notification manager forwards
	/// to it the anchor keys that received attachments.
	/// </summary>
	public interface INotificationReceiver
	{
		string Instance { get; }
		string UserName { get; }

		void ForwardNotification(byte[] anchorkey);
	}
}
