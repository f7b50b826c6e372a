/*
 * Reports whether the wallet is installed and an account exists.
 */
namespace Applications.Chat.Data
{
	public class WalletStatusResult
	{
		public bool IsInstalled;

		public bool IsAccountAvailable;
	}
}
