/*
 * Record source over security container results; GetRecords returns the Containers list itself,
 * null until assigned.
 */
using DORLERIA.Security.Data;
using QUASADEX.Commands;
using System.Collections.Generic;

namespace Applications.Chat.Data
{
	public class SecurityContainerCollection : RecordSource<SecurityContainerResult>
	{
		public List<SecurityContainerResult> Containers;

		public SecurityContainerCollection()
		{
		}

		public override IEnumerable<object> GetRecords() => Containers;
	}
}
