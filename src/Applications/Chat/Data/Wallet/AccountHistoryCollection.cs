/*
 * Account history for display: the account's info, its records exposed through GetRecords, and a
 * separate TotalCount.
 */
using QUASADEX.Commands;
using System.Collections.Generic;

namespace Applications.Chat.Data.Wallet
{
	public class AccountHistoryCollection : RecordSource<AccountHistoryRecord>
	{
		public AccountInfo Info;

		public List<AccountHistoryRecord> Records;

		public int TotalCount;

		public override IEnumerable<object> GetRecords() => Records;
	}
}
