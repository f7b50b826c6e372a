/*
 * Returns configuration results as an untyped object list, which stays null until assigned.
 */
using System.Collections.Generic;

namespace DRATAVEL.Data
{
	public class ConfigurationResponse
	{
		public List<object> Items = null;

		public ConfigurationResponse()
		{ }
	}
}
