/*
 * Announces an anchor key to a list of recipients.
 */
using System.Collections.Generic;

namespace DRATAVEL.Data
{
	public class NotificationIndication
	{
		public byte[] AnchorKey;
		public List<NotificationRecipient> Recipients;

		public NotificationIndication()
		{ }
	}
}
