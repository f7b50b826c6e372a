/*
 * Stands for an absent node: IsNull is true, there is no IO, and it has an empty path and no
 * children.
 */
using DORLERIA.Changes;
using System;
using System.Collections.Generic;

namespace DORLERIA.Namespaces
{
    class NullNamespaceNode : INamespaceNode
    {
        public bool IsNull => true;

        public INamespaceIO N { get { return null; } }

        /// <summary>
        /// Reading R throws InvalidOperationException, so callers must check IsNull first.
        /// </summary>
        public ChangeRadical R
        {
            get { throw new InvalidOperationException(); }
        }

        public string[] Path { get { return new string[0]; } }

        /// <summary>
        /// The null node has no children.
        /// </summary>
        public IEnumerable<INamespaceNode> GetChildren(bool sorted) => new INamespaceNode[0];

        internal NullNamespaceNode()
        {

        }
    }
}
