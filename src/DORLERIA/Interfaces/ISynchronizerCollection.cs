using System.Collections.Generic;
using DORLERIA.Changes;
using DORLERIA.Namespaces;

namespace DORLERIA.Interfaces
{
    /// <summary>The synchronizers of one path of a namespace, started, pushed to and stopped together.</summary>
    public interface ISynchronizerCollection
    {
        /// <summary>The namespace that runs the synchronizers.</summary>
        ISynchronizerHost Host { get; }
        /// <summary>The path of the collection in the namespace (empty for the root).</summary>
        string[] Path { get; }
        IEnumerable<ISynchronizer> Synchronizers { get; }
        /// <summary>Adds a synchronizer; one already present under the same name is kept.</summary>
        void Add(ISynchronizer sy);
        void Start();
        void Stop();
        /// <summary>Checks whether every synchronizer has loaded, and reports it once they have.</summary>
        void Validate();
        /// <summary>Pushes a change-set to every synchronizer.</summary>
        void Push(ChangeSet cset);
    }
}
