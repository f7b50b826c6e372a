/*
 * Amount received together with the receiving account's info.
 */
namespace Applications.Chat.Data.Wallet
{
	public class ReceiveResult
	{
		public VoucherAmount Amount;

		public AccountInfo Info;
	}
}
