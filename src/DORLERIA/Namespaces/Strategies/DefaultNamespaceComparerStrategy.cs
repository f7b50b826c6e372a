using DORLERIA.Changes;

namespace DORLERIA.Namespaces.Strategies
{
	/// <summary>
	/// The DEFAULT strategy: Compares time stamps of both changes. If timestamps are equal skips the changes (also if content is different). If the first change is newer, skips directories and updates other changes, else replaces the change.
	/// </summary>
	public class DefaultNamespaceComparerStrategy : NamespaceComparerStrategy
	{
		public override bool MergeDirectories => false;

		public override NamespaceComparerActionCode ResolveConflict(ChangeRadical ra, ChangeRadical rb)
		{
			// Equal times skip even when the contents differ.
			if (ra.ChangeTime.HasValue && rb.ChangeTime.HasValue)
			{
				if (ra.ChangeTime.Value == rb.ChangeTime.Value)
				{
					return NamespaceComparerActionCode.skip;
				}
				else if (ra.ChangeTime.Value > rb.ChangeTime.Value)
				{
					// When the source is newer and the destination is a directory, it is skipped
					// rather than updated.
					if (rb.Kind == Template.directory)
					{
						return NamespaceComparerActionCode.skip;
					}
					return NamespaceComparerActionCode.update;
				}
				return NamespaceComparerActionCode.replace;
			}
			else
			{
				return NamespaceComparerActionCode.replace;
			}
		}
	}
}
