/*
 * Notification with a kind, actions, an amount and transfer text.
 */
using System.Collections.Generic;

namespace Applications.Chat.Data.Wallet
{
	public class VxUriNotification
	{
		public string Kind;

		public List<object> Actions;

		public VoucherAmount Amount;

		public string TransferText;
	}
}
