using DRATAVEL.Data;

namespace DRATAVEL.Network
{
	/// <summary>
	/// Server side hub of the notifications: keeps the receivers of each user and sends each
	/// indication to the receivers of its recipients.
	/// </summary>
	public interface INotificationManager
	{
		void RegisterReceiver(INotificationReceiver receiver);
		void CloseReceiver(INotificationReceiver receiver);
		void SendNotification(NotificationIndication indication);
	}
}
