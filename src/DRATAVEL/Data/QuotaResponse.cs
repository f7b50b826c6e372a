/*
 * Returns an error message and an untyped list of result items.
 */
using System.Collections.Generic;

namespace DRATAVEL.Data
{
	public class QuotaResponse
	{
		public string ErrorMessage;
		public List<object> Items = null;

		public QuotaResponse()
		{ }
	}
}
