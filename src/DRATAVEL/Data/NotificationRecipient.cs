/*
 * Names one notification recipient by user name.
 */
namespace DRATAVEL.Data
{
	public class NotificationRecipient
	{
		public string UserName;

		public NotificationRecipient()
		{ }
	}
}
