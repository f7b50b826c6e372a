/*
 * Transfer state bundling the account label, disposition, expiry, forward reports, references,
 * amount and transfer result with the account info and an actions list.
 */
using System;
using System.Collections.Generic;

namespace Applications.Chat.Data.Wallet
{
	public class TransferStatus
	{
		public List<object> Actions;

		public string AccountLabel;

		public TransferDisposition Disposition;

		public DateTime ExpirationDate;

		public WalletReportCollection Forwards;

		public string SchemeHeaderRID;

		public string ReferenceText;

		public string ReferenceURI;

		public VoucherAmount TransactionAmount;

		public TransferResult Transfer;

		public AccountInfo Info;
	}
}
