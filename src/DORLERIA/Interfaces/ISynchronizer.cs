using DORLERIA.Changes;

namespace DORLERIA.Interfaces
{
    /// <summary>
    /// Keeps one collection of a namespace in step with a change-set store: pushes local change-sets to it and
    /// pulls those it notifies.
    /// </summary>
    public interface ISynchronizer
    {
        /// <summary>The name the synchronizer is known by in its collection.</summary>
        string Name { get; }
        /// <summary>The collection the synchronizer belongs to.</summary>
        ISynchronizerCollection Collection { get; }
        /// <summary>The repository the synchronized content is transferred to.</summary>
        object Repository { get; }
        /// <summary>True once the store's content has been pulled.</summary>
        bool IsLoaded { get; }
        void Start();
        void Stop();
        /// <summary>Passes a local change-set on to the store.</summary>
        void Push(ChangeSet cset);
    }
}
