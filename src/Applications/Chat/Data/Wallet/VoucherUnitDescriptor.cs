/*
 * Pairs a voucher unit with its HeaderRID string.
 */
namespace Applications.Chat.Data.Wallet
{
	public class VoucherUnitDescriptor
	{
		public string Unit;

		public string HeaderRID;
	}
}
