using DORLERIA.Interfaces;

namespace DORLERIA.Namespaces
{
    /// <summary>A namespace synchronized with change-set stores.</summary>
    public interface INamespaceChangeSetStores
    {
        /// <summary>Binds a store to the namespace and starts synchronizing with it.</summary>
        void AddChangeSetStore(IChangeSetStore store);
    }
}
