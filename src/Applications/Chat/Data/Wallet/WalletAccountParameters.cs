/*
 * Wallet element holding an account's scheme, owner, label, unit and certificate bytes.
 */
using Applications.Chat.Data.Wallet.Abstract;

namespace Applications.Chat.Data.Wallet
{
	public class WalletAccountParameters : WalletElement
	{
		public string Scheme;

		public string Owner;

		public string Label;

		public string Unit;

		public byte[] Certificate;
	}
}
