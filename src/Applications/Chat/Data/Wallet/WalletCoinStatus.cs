/*
 * Wallet element recording a coin's disposition at a timestamp.
 */
using Applications.Chat.Data.Wallet.Abstract;
using System;

namespace Applications.Chat.Data.Wallet
{
	public class WalletCoinStatus : WalletElement
	{
		public string Coin;

		public TransferDisposition Disposition;

		public DateTime Timestamp;
	}
}
