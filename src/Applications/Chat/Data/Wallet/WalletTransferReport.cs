/*
 * Forward report for one coin; destination account, publication identifier, recipient and
 * timestamp carry column descriptors, while Coin and Kind carry none.
 */
using Applications.Chat.Data.Wallet.Abstract;
using Common;
using System;

namespace Applications.Chat.Data.Wallet
{
	public class WalletTransferReport : WalletTransferForwardReport
	{
		public string Coin;

		[ColumnDescriptor()]
		public string DestinationAccountURI;

		public string Kind;

		[ColumnDescriptor()]
		public string PublicationIdentifier;

		[ColumnDescriptor("contact-view", allowNull: true)]
		public string Recipient;

		[ColumnDescriptor("datetime-minutes", allowNull: true)]
		public DateTime Timestamp;
	}
}
