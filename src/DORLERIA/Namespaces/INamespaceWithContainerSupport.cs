using DORLERIA.Changes;

namespace DORLERIA.Namespaces
{
    /// <summary>A namespace that can store the content of pending writes in a container stream.</summary>
    public interface INamespaceWithContainerSupport
    {
        /// <summary>Stores the pending writes of a change-set and returns the change-set with their locators.</summary>
        ChangeSet CommitPendingWrites(ChangeSet cset);
    }
}
