/*
 * Record source exposing its Results list of security status entries directly through GetRecords.
 */
using DORLERIA.Security.Data;
using QUASADEX.Commands;
using System.Collections.Generic;

namespace Applications.Chat.Data
{
	public class SecurityStatusCollection : RecordSource<SecurityStatusResult>
	{
		public List<SecurityStatusResult> Results;

		public override IEnumerable<object> GetRecords() => Results;
	}
}
