/*
 * Record source over voucher scheme descriptors kept in an auto-property; GetRecords returns that
 * list.
 */
using QUASADEX.Commands;
using System.Collections.Generic;

namespace Applications.Chat.Data
{
	public class VoucherSchemeInfoCollection : RecordSource<VoucherSchemeInfo>
	{
		public List<VoucherSchemeInfo> Schemes { get; set; }

		public override IEnumerable<object> GetRecords() => Schemes;
	}
}
