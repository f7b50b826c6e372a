using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace Common {
    /// <summary>Manages a collection of entries registered under two or more plurarl tag values, matching either of two planes.</summary>
    public class BiTree : IDisposable {
        #region Public members

        /// <summary>Create a default bi-directional tree.</summary>
        public BiTree() {
            // Every entry lives in both trees. The left tree is keyed by the path as given, the
            // right by the reversed path, so entries can be found from either end.
            _ltree = new Tree<Entry>();
            _rtree = new Tree<Entry>();
        }

        /// <summary>Generates an XML representation of the object's private tree.</summary>
        public void WriteXml(XmlWriter writer) {
            writer.WriteStartElement("_root");
            // Starts at the root (empty path) and writes one element per node, depth first.
            WriteXmlRecurse(writer, new string[] { });
            writer.WriteEndElement();
        }

        /// <summary>Insert an object into the tree associated with the specified path name.</summary>
        /// <param name="lpath">The left plane of the ordered path.</param>
        public virtual void Insert(IEnumerable<string> lpath, object item) {
            // The same path reuses its Entry, and items sit in a HashSet, so inserting the same
            // item twice under one path stores it once.
            GetEntry(lpath).AddItem(item);
        }

        /// <summary>Performs a right to left match search and returns the entry collection at the right plane.</summary>
        /// <param name="rpath"></param>
        public IEnumerable<T> RightLookup<T>(IEnumerable<string> rpath, Func<IEnumerable<string>, bool> filter = null) {
            // rpath is in reversed order (last segment first). Inserting ["a","b","c"] is stored
            // on the right as ["c","b","a"].
            foreach (var path in _rtree.AllResults(rpath)) {
                var entry = path.Value;
                // Nodes without an Entry are intermediate path segments with no items.
                if (null == entry) {
                    continue;
                }

                foreach (var x in entry.Items.OfType<T>()) {
                    // The filter sees the reversed segments beyond rpath. rpath is enumerated
                    // again for every item, so it must be re-enumerable.
                    var match = path.Path.Skip(rpath.Count());
                    if (null == filter || filter(match)) {
                        yield return x;
                    }
                }
            }
        }

        /// <summary>Disposable</summary>
        public void Dispose() {
            Clear();
        }

        /// <summary>Clear the contents of the tree.</summary>
        public void Clear() {
            _ltree.Clear(null);
            _rtree.Clear(null);
        }
        #endregion

        #region Tree bookeeping

        private Entry GetEntry(IEnumerable<string> lpath) {
            var result = _ltree.Get(lpath);
            if (result == null) {
                // One Entry is shared by both trees, so items added later are visible from either
                // side.
                result = new Entry(lpath);
                _ltree.Set(lpath, result);
                // lpath is enumerated several times here, so it must be a stable, re-enumerable
                // sequence.
                _rtree.Set(lpath.Reverse(), result);
            }

            return result;
        }

        protected class Entry {
            public readonly string[] LeftPath;
            public Entry(IEnumerable<string> lpath) {
                // Copied so later changes to the caller's sequence do not alter the stored path.
                LeftPath = lpath.ToArray();
            }
            public ICollection<object> Items => _items;
            readonly HashSet<object> _items = new HashSet<object>();
            public void AddItem(object item) {
                _items.Add(item);
            }
        }

        #endregion
        #region XML output

        /// <summary>Performs nested enumeration of the entire set.</summary>
        private void WriteXmlRecurse(XmlWriter writer, IEnumerable<string> v) {
            foreach (TreeResult<Entry> e in _ltree.Children(v)) {
                writer.WriteStartElement("element");
                writer.WriteAttributeString("name", e.Path.Last());
                if (null != e.Value) {
                    foreach (var i in e.Value.Items) {
                        writer.WriteStartElement("item");
                        // Only the item type names are written, not their values.
                        writer.WriteAttributeString("type", i.GetType().Name);
                        writer.WriteEndElement();
                    }
                }
                WriteXmlRecurse(writer, e.Path);
                writer.WriteEndElement();
            }
        }
        #endregion

        #region private/protected members

        protected Tree<Entry> Left => _ltree;
        protected Tree<Entry> Right => _rtree;
        private readonly Tree<Entry> _ltree;
        private readonly Tree<Entry> _rtree;

        #endregion
    }
}
