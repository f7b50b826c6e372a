using System.Collections.Generic;
using DORLERIA.Changes;

namespace DORLERIA.Namespaces
{
    /// <summary>A position in a namespace: the namespace, the path to the item and its radical.</summary>
    public interface INamespaceNode
    {
        /// <summary>True for the node that stands for a missing side.</summary>
        bool IsNull { get; }
        INamespaceIO N { get; }
        ChangeRadical R { get; }
        string[] Path { get; }
        /// <summary>The nodes of the children of this node; with <paramref name="sorted"/>, in file name order.</summary>
        IEnumerable<INamespaceNode> GetChildren(bool sorted);
    }
}
