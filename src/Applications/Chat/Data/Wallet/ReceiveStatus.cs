/*
 * Receive state: target account, amount, transfer and reference text, decode outcome and a list of
 * accounts.
 */
using System.Collections.Generic;

namespace Applications.Chat.Data.Wallet
{
	public class ReceiveStatus
	{
		public string AccountURI;

		public VoucherAmount TransactionAmount;

		public string TransferText;

		public string ReferenceText;

		public string ReferenceURI;

		public ReceiveDecodeResult DecodeResult;

		public List<AccountInfo> Accounts;
	}
}
