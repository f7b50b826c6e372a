using DORLERIA.Changes;

namespace DORLERIA.Namespaces.Strategies
{
	/// <summary>
	/// Always replaces the change in the destination with a copy of a change source.
	/// </summary>
	public class ForceNamespaceComparerStrategy : NamespaceComparerStrategy
	{
		public override bool MergeDirectories => true;

		/// <summary>
		/// Replaces even when timestamps and contents are equal.
		/// </summary>
		public override NamespaceComparerActionCode ResolveConflict(ChangeRadical ra, ChangeRadical rb)
		{
			return NamespaceComparerActionCode.replace;
		}
	}
}
