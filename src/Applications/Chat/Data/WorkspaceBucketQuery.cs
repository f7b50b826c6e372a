/*
 * Query for workspace buckets by path, keywords and kinds, with filtering and pagination
 * parameters for the record set.
 */
using QUASADEX.Commands.Database.Parameters;
using System.Collections.Generic;

namespace Applications.Chat.Data
{
	public class WorkspaceBucketQuery
	{
		public string Path;

		public List<string> Keywords;

		public List<string> Kinds;

		public RecordSetFilteringParameters Filtering;

		public RecordSetPaginationParameters Pagination;
	}
}
