/*
 * Links a wallet account file path to its account parameters.
 */
namespace Applications.Chat.Data.Wallet
{
	public class AccountFileInfo
	{
		public string FilePath;

		public WalletAccountParameters Parameters;
	}
}
