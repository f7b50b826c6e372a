/*
 * Request naming the coin whose transfer state is asked for.
 */
namespace Applications.Chat.Data.Wallet
{
	public class TransferInquiryRequest
	{
		public string Coin;
	}
}
