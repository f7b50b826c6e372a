/*
 * Tests a constraint's columns against a name: the first one case-insensitively, or any one by
 * exact match.
 */
using SOLDATRA.LogicalSchema;
using System.Linq;

namespace SOLDATRA.Extensions
{
	static class IConstraintExtensions
	{
		public static bool MatchFirstColumn(this IConstraint constraint, string name)
		{
			// First throws when the constraint has no columns.
			return constraint.Columns.First().MatchName(name);
		}
		public static bool MatchAnyColumn(this IConstraint constraint, string name)
		{
			return constraint.Columns.Where(c => c.Name == name).Any();
		}
	}
}
