namespace Applications.Chat.Services.Wallet
{
	internal partial class AccountEntry
	{
		/// <summary>
		/// True once the account was asked for: the wallet disposes only accounts that exist,
		/// without opening the others to do so.
		/// </summary>
		internal bool IsAccountCreated => _account.IsValueCreated;

		/// <summary>
		/// The account's file in the wallet folder, named by the digest of its URI, so the same URI
		/// always maps to the same file.
		/// </summary>
		private string ValidateFileName() => this.Manager.GetAccountFileName(this.AccountURI);
	}
}
