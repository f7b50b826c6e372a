using DORLERIA.Changes;

namespace DORLERIA.Interfaces
{
    /// <summary>Keeps one path of a namespace in step with a change set store; lives in a synchronizer collection.</summary>
    public interface ISynchronizer
    {
        /// <summary>The name that keys the synchronizer in its collection.</summary>
        string Name { get; }
        /// <summary>The collection that holds the synchronizer.</summary>
        ISynchronizerCollection Collection { get; }
        /// <summary>The repository the synchronizer transfers to.</summary>
        object Repository { get; }
        /// <summary>True once the synchronizer is loaded (and verified).</summary>
        bool IsLoaded { get; }
        /// <summary>Starts the synchronizer.</summary>
        void Start();
        /// <summary>Hands local changes to the synchronizer.</summary>
        void Push(ChangeSet cset);
        /// <summary>Stops the synchronizer.</summary>
        void Stop();
    }
}
