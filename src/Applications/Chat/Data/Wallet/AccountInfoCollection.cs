/*
 * Record source listing account info rows; GetRecords returns the Infos list.
 */
using QUASADEX.Commands;
using System.Collections.Generic;

namespace Applications.Chat.Data.Wallet
{
	public class AccountInfoCollection : RecordSource<AccountInfo>
	{
		public List<AccountInfo> Infos;

		public override IEnumerable<object> GetRecords() => Infos;
	}
}
