/*
 * Turns notifications on or off for a named instance.
 */
namespace DRATAVEL.Data
{
	public class NotificationControl
	{
		public string Instance;
		public bool Enable;

		public NotificationControl()
		{ }
	}
}
