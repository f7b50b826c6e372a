using DORLERIA.Interfaces;

namespace DORLERIA.Namespaces.Strategies
{
	/// <summary>
	/// If the location (i.e. the file) doesn't exist at location B then copy from A to B, if content doesn't exist at location A but exists at location B then keep the file at the location B, if location and content exists in both locations then overwrite the file A to location of file B. This is a COPY based strategy.
	/// </summary>
	public class UpdateNamespaceComparerStrategy : CopyNamespaceComparerStrategy
	{
		/// <summary>
		/// Uses the COPY base class conversion, which turns deletes into pass or none so the file
		/// at location B is kept; conflict resolution is inherited from it.
		/// </summary>
		public override NamespaceComparerActionCode ConvertAction(NamespaceComparerActionCode action, INamespaceNode a, INamespaceNode b)
		{
			return base.ConvertAction(action, a, b);
		}
	}
}
