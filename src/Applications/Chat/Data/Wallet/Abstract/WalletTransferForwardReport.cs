/*
 * Abstract WalletElement that transfer and coin-forward reports derive from.
 */
namespace Applications.Chat.Data.Wallet.Abstract
{
	public abstract class WalletTransferForwardReport : WalletElement
	{
	}
}
