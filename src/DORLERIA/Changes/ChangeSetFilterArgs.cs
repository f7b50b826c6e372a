/*
 * Shared, mutable event arguments: handlers may replace or null Change and may set DisableRecurse.
 */
using System.Collections.Generic;

namespace DORLERIA.Changes
{
    public class ChangeSetFilterArgs
    {
		public ChangeSet ChangeSet = null!;
		public IEnumerable<string?> Path = null!;
		public Change? Change = null;
		public bool DisableRecurse = false;
		public Change[]? Ancestors = null;
    }
}
