/*
 * Reply for one coin: its transfer disposition, a timestamp and its transfer reports.
 */
using System;
using System.Collections.Generic;

namespace Applications.Chat.Data.Wallet
{
	public class TransferInquiryResult
	{
		public string Coin;

		public TransferDisposition Disposition;

		public DateTime Timestamp;

		public List<WalletTransferReport> Reports;
	}
}
