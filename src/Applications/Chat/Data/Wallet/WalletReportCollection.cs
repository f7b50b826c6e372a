/*
 * Record source of wallet transfer reports; GetRecords returns the Reports list.
 */
using QUASADEX.Commands;
using System.Collections.Generic;

namespace Applications.Chat.Data.Wallet
{
	public class WalletReportCollection : RecordSource<WalletTransferReport>
	{
		public List<WalletTransferReport> Reports;

		public override IEnumerable<object> GetRecords() => Reports;
	}
}
