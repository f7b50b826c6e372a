/*
 * Abstract, empty root type for wallet items such as account parameters and coin status.
 */
namespace Applications.Chat.Data.Wallet.Abstract
{
	public abstract class WalletElement
	{
	}
}
