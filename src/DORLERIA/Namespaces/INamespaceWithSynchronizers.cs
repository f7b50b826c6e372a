using System.Collections.Generic;
using DORLERIA.Interfaces;

namespace DORLERIA.Namespaces
{
    /// <summary>A namespace that keeps synchronizers per path.</summary>
    public interface INamespaceWithSynchronizers
    {
        /// <summary>The synchronizers of a path (empty for the root), made when createif is set.</summary>
        ISynchronizerCollection GetSynchronizerCollection(IEnumerable<string> path, bool createif);
    }
}
