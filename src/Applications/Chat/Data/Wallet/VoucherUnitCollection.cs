/*
 * Record source of voucher unit descriptors; GetRecords returns the Kinds list.
 */
using QUASADEX.Commands;
using System.Collections.Generic;

namespace Applications.Chat.Data.Wallet
{
	public class VoucherUnitCollection : RecordSource<VoucherUnitDescriptor>
	{
		public List<VoucherUnitDescriptor> Kinds;

		public override IEnumerable<object> GetRecords() => Kinds;
	}
}
