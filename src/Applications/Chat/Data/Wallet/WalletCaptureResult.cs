/*
 * Wraps one captured wallet element of any WalletElement subtype.
 */
using Applications.Chat.Data.Wallet.Abstract;

namespace Applications.Chat.Data.Wallet
{
	public class WalletCaptureResult
	{
		public WalletElement Capture;
	}
}
