/*
 * Record source of URI items; WithURI creates the list when missing, appends a RepositoryUri and
 * returns the same instance, so calls can be chained.
 */
using Applications.Chat.Data.URIs;
using QUASADEX.Commands;
using System.Collections.Generic;

namespace Applications.Chat.Data
{
	public class UriCollection : RecordSource<UriItem>
	{
		public List<UriItem> Items;

		public override IEnumerable<object> GetRecords() => Items;

		public UriCollection WithURI( string uri)
		{
			Items = Items ?? new List<UriItem>();
			Items.Add(new RepositoryUri() { URI = uri });
			return this;
		}
	}
}
