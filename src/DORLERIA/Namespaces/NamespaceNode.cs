/*
 * Presents a namespace read through INamespaceIO as a tree of nodes that NamespaceComparer can
 * walk. Each node holds the IO, its path from the root and the radical of its entry, and reads its
 * children on demand. Children can be sorted with FileNameComparer. NullNode stands for a missing
 * node on one side of a comparison. NamespaceNodeDescendantSearch follows a path one segment at a
 * time and stops at the first segment it cannot read.
 */
using DORLERIA.Changes;
using DORLERIA.Extensions;
using Common;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DORLERIA.Namespaces
{
    class NamespaceNode : INamespaceNode
    {
        readonly INamespaceIO _io;

        readonly string[] _path;

        readonly ChangeRadical _r;

        public static INamespaceNode NullNode { get { return _instance; } }

        public bool IsNull => false;

        public INamespaceIO N { get { return _io; } }

        public ChangeRadical R { get { return _r; } }

        public string[] Path { get { return _path; } }

        /// <summary>
        /// The root node has an empty path and takes its radical from GetStats on the empty path.
        /// </summary>
        public NamespaceNode(INamespaceIO io)
        {
            _io = io ?? throw new ArgumentNullException();
            _path = new string[0];
            _r = _io.GetStats(new string[0]).R;
        }

        public NamespaceNode(INamespaceNode container, Change c)
        {
            _io = container.N ?? throw new ArgumentNullException();
            // The child path is the container path plus the change's name, so ["a"] and "b" give
            // ["a", "b"].
            _path = container.Path.Concat(new[] { c.Name }).ToArray();
            _r = c.R;
        }

        public IEnumerable<INamespaceNode> GetChildren(bool sorted)
        {
            // A null children result is treated as no children.
            IEnumerable<Change> children = N.GetChildren(Path)?.Elements ?? Enumerable.Empty<Change>();
            if (sorted)
                children = children.OrderBy(c => c.Name, new Comparers.FileNameComparer());
            // ToList builds the child nodes once per call, and each child shares this node's IO.
            return children.Select(c => (INamespaceNode)new NamespaceNode(this, c)).ToList();
        }

        public override string ToString()
        {
            return this.GetType().Name + "(" + PathBuilder.CombineURL(N.GetURI(), Path.ToPath(), false) + ")";
        }

        static readonly NullNamespaceNode _instance = new NullNamespaceNode();
    }

    class NamespaceNodeDescendantSearch
    {
        readonly INamespaceNode _container;

        public NamespaceNodeDescendantSearch(INamespaceNode container)
        {
            _container = container;
        }

        /// <summary>
        /// With path [a, b, c] where only a exists, it returns the node for a and remaining [b, c];
        /// an empty path returns the starting container with nothing remaining.
        /// </summary>
        public INamespaceNode TryGetDescendant(IEnumerable<string> path, out string[] remaining)
        {
            INamespaceNode container = _container;

            List<string> remainder = new List<string>();

            int state = 0;

            foreach (string j in path)
            {
                if (state == 0)
                {
                    var p = container.Path.Concat(new[] { j });

                    // Asks for the entry at p itself with no depth below it, then uses its first
                    // element as the next container.
                    var changeSet = container.N.Read(new Interfaces.ReadOptions
                    {
                        IncludeSelf = true,
                        MaximumDepth = 0,
                        Path = p.ToArray()
                    });

                    if (changeSet != null && !changeSet.IsEmpty)
                    {
                        var el = changeSet.Elements.First();
                        container = new NamespaceNode(container, el);
                        continue;
                    }
                    else
                    {
                        // Once a segment is missing, every later segment goes to the remainder
                        // without being looked up.
                        state = 1;
                    }
                }
                if (1 == state)
                {
                    remainder.Add(j);
                }
            }

            remaining = remainder.ToArray();

            return container;
        }
    }
}
