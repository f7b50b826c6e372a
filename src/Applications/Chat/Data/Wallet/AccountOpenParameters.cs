/*
 * Inputs for opening a wallet account, including the security context to use and a CreateIf flag.
 */
using Security.Context;

namespace Applications.Chat.Data.Wallet
{
	public class AccountOpenParameters
	{
		public string AccountURI;

		public string AccountLabel;

		public bool CreateIf;

		public string SchemeURI;

		public ISecurityContext Security;

		public string VoucherUnit;

		public string FilePath;
	}
}
