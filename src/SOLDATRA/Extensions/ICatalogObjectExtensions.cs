/*
 * Compares a catalog object's name with a given name, ignoring case under invariant culture rules.
 */
using SOLDATRA.LogicalSchema;
using System;

namespace SOLDATRA.Extensions
{
	static class ICatalogObjectExtensions
	{
		public static bool MatchName(this ICatalogObject cato, string name)
		{
			return cato.Name.Equals(name, StringComparison.InvariantCultureIgnoreCase);
		}
	}
}
