using System;
using System.Collections.Generic;
using System.Linq;

namespace Common {
    /// <summary>
    /// A tree of values keyed by path segments. Nodes without a value of their own exist only as
    /// long as a deeper node holds one. A null or empty path names the root. Not thread-safe:
    /// callers lock around it.
    /// </summary>
    public class Tree<T> {
        #region Public members

        /// <summary>Creates a tree whose segments compare ordinally.</summary>
        public Tree() : this(null) {
        }

        /// <summary>Creates a tree whose segments compare with the given comparer.</summary>
        public Tree(IEqualityComparer<string> comparer) {
            _comparer = comparer ?? StringComparer.Ordinal;
            _root = new Node(null, null, _comparer);
        }

        /// <summary>The value stored at the path, or default when there is none.</summary>
        public T Get(IEnumerable<string> path) {
            var node = Find(path);
            return null == node ? default(T) : node.Value;
        }

        /// <summary>Stores the value at the path, creating the nodes on the way. Storing default
        /// removes the value, and with it the nodes that no longer lead to a value.</summary>
        public void Set(IEnumerable<string> path, T value) {
            if (IsDefault(value)) {
                var node = Find(path);
                if (null != node) {
                    node.Value = default(T);
                    Prune(node);
                }
            }
            else {
                var node = _root;
                foreach (var segment in path ?? Enumerable.Empty<string>()) {
                    node = node.GetOrAddChild(segment);
                }
                node.Value = value;
            }
        }

        /// <summary>Removes the value at the path; deeper values stay.</summary>
        public void Remove(IEnumerable<string> path) {
            Set(path, default(T));
        }

        /// <summary>Removes the value at the path and every value below it.</summary>
        public void Clear(IEnumerable<string> path) {
            var node = Find(path);
            if (null != node) {
                node.Value = default(T);
                node.ClearChildren();
                Prune(node);
            }
        }

        /// <summary>The direct children of the node at the path, including those that hold no
        /// value but lead to one; empty when the path does not exist.</summary>
        public IEnumerable<TreeResult<T>> Children(IEnumerable<string> path) {
            var node = Find(path);
            if (null == node) {
                return Enumerable.Empty<TreeResult<T>>();
            }
            return node.Children.Select(c => c.ToResult()).ToList();
        }

        /// <summary>The node at the path and all nodes below it, depth first, parents before
        /// children; values may be default for intermediate nodes.</summary>
        public IEnumerable<TreeResult<T>> AllResults(IEnumerable<string> path) {
            var node = Find(path);
            if (null == node) {
                return Enumerable.Empty<TreeResult<T>>();
            }
            return node.SelfAndDescendants().Select(n => n.ToResult()).ToList();
        }

        /// <summary>Same as <see cref="AllResults"/>.</summary>
        public IEnumerable<TreeResult<T>> SelfAndDescendants(IEnumerable<string> path) => AllResults(path);

        /// <summary>Every node of the tree, the root first.</summary>
        public IEnumerable<TreeResult<T>> AllNodes() => AllResults(null);

        /// <summary>The values stored at the path and below it (the whole tree for null), without
        /// the default ones.</summary>
        public IEnumerable<T> All(IEnumerable<string> path = null) {
            return AllResults(path).Where(r => !IsDefault(r.Value)).Select(r => r.Value).ToList();
        }

        /// <summary>The existing nodes from the root along the path, the root first, down to the
        /// deepest node the path reaches; values may be default.</summary>
        public IEnumerable<TreeResult<T>> GetResultsAlong(IEnumerable<string> path) {
            return Along(path).Select(n => n.ToResult()).ToList();
        }

        /// <summary>Same as <see cref="GetResultsAlong"/>.</summary>
        public IEnumerable<TreeResult<T>> AllAlong(IEnumerable<string> path) => GetResultsAlong(path);

        /// <summary>The values stored along the path, the root first, without the default ones.</summary>
        public IEnumerable<T> AllAlongPresent(IEnumerable<string> path) {
            return Along(path).Where(n => !IsDefault(n.Value)).Select(n => n.Value).ToList();
        }

        /// <summary>Calls the action for every value along the path, the root first, with the
        /// depth of its node (0 for the root).</summary>
        public void ForAllAlong(IEnumerable<string> path, Action<int, T> action) {
            foreach (var node in Along(path).ToList()) {
                if (!IsDefault(node.Value)) {
                    action(node.Depth, node.Value);
                }
            }
        }

        /// <summary>Calls the action for every value along the path from the given depth down, the
        /// shallowest first.</summary>
        public void ForAllAlong(IEnumerable<string> path, Action<int, T> action, int mindepth) {
            ForAllAlong(path, (depth, value) => {
                if (mindepth <= depth) {
                    action(depth, value);
                }
            });
        }

        #endregion

        #region Private members

        private readonly IEqualityComparer<string> _comparer;
        private readonly Node _root;

        private static bool IsDefault(T value) => EqualityComparer<T>.Default.Equals(value, default(T));

        private Node Find(IEnumerable<string> path) {
            var node = _root;
            foreach (var segment in path ?? Enumerable.Empty<string>()) {
                node = node.GetChild(segment);
                if (null == node) {
                    break;
                }
            }
            return node;
        }

        private IEnumerable<Node> Along(IEnumerable<string> path) {
            var node = _root;
            yield return node;
            foreach (var segment in path ?? Enumerable.Empty<string>()) {
                node = node.GetChild(segment);
                if (null == node) {
                    yield break;
                }
                yield return node;
            }
        }

        private static void Prune(Node node) {
            // Walks up while a node holds neither a value nor children; the root always stays.
            while (null != node.Parent && IsDefault(node.Value) && !node.Children.Any()) {
                node.Parent.RemoveChild(node);
                node = node.Parent;
            }
        }

        private class Node {
            public Node(Node parent, string name, IEqualityComparer<string> comparer) {
                Parent = parent;
                Name = name;
                Depth = null == parent ? 0 : parent.Depth + 1;
                _children = new Dictionary<string, Node>(comparer);
                _order = new List<Node>();
            }

            public Node Parent { get; }
            public string Name { get; }
            public int Depth { get; }
            public T Value { get; set; }
            public IEnumerable<Node> Children => _order;

            public Node GetChild(string name) {
                _children.TryGetValue(name, out var child);
                return child;
            }

            public Node GetOrAddChild(string name) {
                var child = GetChild(name);
                if (null == child) {
                    child = new Node(this, name, _children.Comparer);
                    _children.Add(name, child);
                    _order.Add(child);
                }
                return child;
            }

            public void RemoveChild(Node child) {
                _children.Remove(child.Name);
                _order.Remove(child);
            }

            public void ClearChildren() {
                _children.Clear();
                _order.Clear();
            }

            public IEnumerable<Node> SelfAndDescendants() {
                yield return this;
                foreach (var child in _order) {
                    foreach (var node in child.SelfAndDescendants()) {
                        yield return node;
                    }
                }
            }

            public TreeResult<T> ToResult() {
                var path = new string[Depth];
                for (var node = this; null != node.Parent; node = node.Parent) {
                    path[node.Depth - 1] = node.Name;
                }
                return new TreeResult<T>(path, Value);
            }

            private readonly Dictionary<string, Node> _children;
            private readonly List<Node> _order;
        }

        #endregion
    }
}
