using System.Collections.Generic;
using DORLERIA.Changes;
using DORLERIA.Namespaces;

namespace DORLERIA.Interfaces
{
    /// <summary>The synchronizers of one path of a namespace, run by their host.</summary>
    public interface ISynchronizerCollection
    {
        /// <summary>The namespace that runs the synchronizers.</summary>
        ISynchronizerHost Host { get; }
        /// <summary>The path the collection stands at.</summary>
        string[] Path { get; }
        /// <summary>The synchronizers of the collection.</summary>
        IEnumerable<ISynchronizer> Synchronizers { get; }
        /// <summary>Adds a synchronizer (one a name).</summary>
        void Add(ISynchronizer sy);
        /// <summary>Starts the synchronizers.</summary>
        void Start();
        /// <summary>Stops the synchronizers.</summary>
        void Stop();
        /// <summary>Checks whether all synchronizers are loaded and tells the host when they become so.</summary>
        void Validate();
        /// <summary>Hands local changes to every synchronizer.</summary>
        void Push(ChangeSet cset);
    }
}
