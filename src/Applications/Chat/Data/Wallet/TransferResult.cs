/*
 * Result of a transfer: block key, coin, transfer text and browser URL.
 */
namespace Applications.Chat.Data.Wallet
{
	public class TransferResult
	{
		public string BlockKey;

		public string Coin;

		public string TransferText;

		public string BrowserURL;
	}
}
