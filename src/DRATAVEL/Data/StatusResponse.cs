/*
 * Returns a UPN string with an untyped list of status items.
 */
using System.Collections.Generic;

namespace DRATAVEL.Data
{
	public class StatusResponse
	{
		public string UPN;
		public List<object> Items;

		public StatusResponse() { }
	}
}
