/*
 * Holds query filters: time bounds, content type and index, direction and a fetch count.
 */
using System;

namespace DRATAVEL.Data
{
	public class QueryParameters
	{
		public DateTime After;
		public DateTime Before;
		public string ContentType;
		public string ContentIndex;
		public QueryDirection Direction;
		public int Fetch;

		public QueryParameters() { }

		/// <summary>
		/// MemberwiseClone copies each field as is and returns a separate instance that can be
		/// changed without touching the original.
		/// </summary>
		public QueryParameters Clone() => (QueryParameters) MemberwiseClone();
	}
}
