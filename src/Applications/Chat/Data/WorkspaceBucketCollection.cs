/*
 * Record source over dashboard buckets of any subtype; GetRecords returns the Items list.
 */
using Applications.Chat.Data.Abstract;
using QUASADEX.Commands;
using System.Collections.Generic;

namespace Applications.Chat.Data
{
	public class WorkspaceBucketCollection : RecordSource<DashboardBucket>
		{
		public List<DashboardBucket> Items;

		public override IEnumerable<object> GetRecords() => Items;
	}
}
