/*
 * Record source whose GetRecords returns the Entries list of service descriptors unchanged, or
 * null if unset.
 */
using DORLERIA.Publications.Data;
using QUASADEX.Commands;
using System.Collections.Generic;

namespace Applications.Chat.Data
{
	public class ServiceCollection : RecordSource<ServiceDescriptor>
	{
		public List<ServiceDescriptor> Entries;

		public override IEnumerable<object> GetRecords() => Entries;
	}
}
