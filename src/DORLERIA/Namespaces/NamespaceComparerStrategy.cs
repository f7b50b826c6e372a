/*
 * Defines the action codes and the base strategy that NamespaceComparer asks both to resolve names
 * found on both sides and to adjust every chosen action.
 */
namespace DORLERIA.Namespaces
{
    public enum NamespaceComparerActionCode { none, pass, delete, replace, skip, update }

    public abstract class NamespaceComparerStrategy
    {
        public abstract bool MergeDirectories { get; }

        public abstract NamespaceComparerActionCode ResolveConflict(Changes.ChangeRadical ra, Changes.ChangeRadical rb);

        public bool UseNonExactTimes { get; set; }

        public override string ToString() => GetType().Name;

        protected void Trace(string message)
        {
            Common.Log.Debug("[{0,-30}] {1}", this, message);
        }

        /// <summary>
        /// Returns the action unchanged; subclasses override it to rewrite actions per node pair.
        /// </summary>
        public virtual NamespaceComparerActionCode ConvertAction(NamespaceComparerActionCode action, INamespaceNode a, INamespaceNode b)
        {
            return action;
        }
    }
}
