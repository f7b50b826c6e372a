/*
 * Forward report naming a coin and the account it went to.
 */
using Applications.Chat.Data.Wallet.Abstract;

namespace Applications.Chat.Data.Wallet
{
	public class WalletCoinTransferredTo : WalletTransferForwardReport
	{
		public string Coin;

		public string ReceivingAccountURI;
	}
}
