/*
 * An amount kept as text alongside its unit, not as a number.
 */
namespace Applications.Chat.Data.Wallet
{
	public class VoucherAmount
	{
		public string AmountText;

		public string Unit;
	}
}
