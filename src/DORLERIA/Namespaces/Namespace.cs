/*
 * Keeps one level of a versioned name tree. It holds a case-insensitive sorted map from names to
 * entries. Each entry yields items whose radical carries a kind and whose own namespace holds the
 * next level. Reads walk a query path through GetDescendantNamespace, then ReadElement and
 * ReadElements copy matching items into a change container recursively. Writes go from AddElements
 * to AddElement once per input element, creating or reusing an entry, then recurse into the
 * resulting child namespace. A per-instance lock guards the map and is released before recursing
 * into children or calling the root.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Common;
using Common.Collections;

using DORLERIA.Streams;
using DORLERIA.Interfaces;
using DORLERIA.Manifest;
using DORLERIA.Changes;
using DORLERIA.Streams.Caching;
using DORLERIA.Streams.IO;
using DORLERIA.Exceptions;
using System.Threading;
using System.Runtime.Versioning;

namespace DORLERIA.Namespaces
{
    #region Namespace

    public abstract class Namespace
    {
        #region 1.1. Variables.

        /// <summary>
        /// Guards _elements; subclasses reach it through SyncRoot.
        /// </summary>
        private readonly object _lockobj = new object();

        private readonly NamespaceEntry _parententry;

        private readonly IRootNamespace _root;

        /// <summary>
        /// Keyed case-insensitively, so 'Docs' and 'docs' name the same entry, and enumeration
        /// follows that sorted order.
        /// </summary>
        private readonly SortedList<string, NamespaceEntry> _elements;

        /// <summary>
        /// Shared by all instances and incremented atomically in each constructor, so indexes run
        /// 1, 2, 3 in creation order.
        /// </summary>
        private static int _seed;

        private int _index;
        
        #endregion
        #region 1.2. Properties.

        public bool IsEmpty { get { lock (_lockobj) return _elements.Count == 0; } }

        /// <summary>
        /// True for instances built only through the protected constructor, which leaves _root
        /// null; child namespaces copy the root of their parent entry's namespace.
        /// </summary>
        public bool IsRoot => _root == null;

        /// <summary>
        /// A root answers with itself when it implements IRootNamespace, otherwise with null.
        /// </summary>
        internal IRootNamespace Root => _root ?? this as IRootNamespace;

        public int LocalIndex => _index;

        protected object SyncRoot => _lockobj;

        #endregion
        protected Namespace()
        {
            _elements = new SortedList<string, NamespaceEntry>(StringComparer.InvariantCultureIgnoreCase);
            _index = Interlocked.Increment(ref _seed);
        }

        internal Namespace(NamespaceEntry entry) : this()
        {
            this._parententry = entry;
            this._root = entry.Parent.Root;
        }

        public override string ToString()
        {
            // Example: if the third namespace created is a ChildNamespace, it prints as
            // ChildNamespace(dorleria:3).
            return this.GetType().Name + "(dorleria:" + _index.ToString() + ")";
        }

        public string ToDebugString(int depth = 0, int options = 0)
        {
            string indent = new string(' ', depth);
            var result = new System.Text.StringBuilder();
            lock (_lockobj)
            {
                // Each name is written at the current indent, followed by its entry's text one
                // space deeper.
                foreach (KeyValuePair<string, NamespaceEntry> pair in _elements)
                {
                    result.AppendLine(indent + pair.Key);
                    result.Append(pair.Value.ToDebugString(depth + 1, options));
                }
            }
            return result.ToString();
        }

        internal virtual void TriggerNotifications(WriteContext write)
        {
        }

        protected abstract void Transfer(StreamContentTransfer transfer);

        /// <summary>
        /// Resolves qc.Query.Path from position offset onward, one step per recursion, and moves qc
        /// along with it.
        /// </summary>
        internal Namespace GetDescendantNamespace(QueryContext qc, int offset = 0)
        {
            Namespace result;
            NamespaceItem next;

            string[] path = qc.Query.Path;
            // A null or fully consumed path resolves to this namespace itself.
            if (path == null || path.Length == offset) result = this;
            else
            {
                next = null;
                string step = path[offset];
                // A step with no current item at NotAfter ends the walk with null, and qc keeps
                // the values from the last step that resolved.
                if (!TryGetItem(step, qc.Query.NotAfter, out next)) return null;
                // Records where each step came from, so ReadElement can later fall back to
                // NameInParent. Example: path a/b sets Current to a's namespace, then to b's with
                // NameInParent b, and returns b's namespace at offset 2.
                qc.Parent = qc.Current;
                qc.NameInParent = step;
                qc.Current = next.Namespace;
                result = qc.Current.GetDescendantNamespace(qc, offset + 1);
            }
            return result;
        }

        protected virtual void TriggerInserted(ChangeSet output)
        {
            this.Root.TriggerInserted(output);
        }

        protected virtual void TriggerCompleted(ChangeSet output)
        {
            // Only a frozen change set may be reported as completed; any other set throws before
            // the root is told.
            if (output.IsFrozen)
            {
                this.Root.TriggerCompleted(output);
            }
            else
            {
                throw new InvalidOperationException("E2058-08: namespace expected a frozen change-set.");
            }
        }

        private bool TryGetItem(string name, DateTime? notafter, out NamespaceItem item)
        {
            item = null;
            lock (_lockobj)
            {
                NamespaceEntry entry;
                // The result is false both when the name is absent and when its entry has no
                // current item at the given time.
                if (_elements.TryGetValue(name, out entry)) item = entry.GetCurrent(notafter);
            }
            return item != null;
        }

        /// <summary>
        /// With history every item in range is returned, otherwise only the current one, if there
        /// is one.
        /// </summary>
        private IEnumerable<NamespaceItem> ReadItems(NamespaceEntry entry, ReadOptions sarg)
        {
            IEnumerable<NamespaceItem> result;
            if (sarg.IncludeHistory)
            {
                result = entry.GetItemsInRange(sarg.NotAfter);
            }
            else
            {
                NamespaceItem current = entry.GetCurrent(sarg.NotAfter);
                result = current == null ? new NamespaceItem[0] : new NamespaceItem[] { current };
            }
            return result;
        }

        internal void ReadElements(QueryContext qc, int depth, IChangeContainer list)
        {
            List<KeyValuePair<string, NamespaceEntry>> pairs;
            // Copies the pairs under the lock and iterates the copy, so child reads run without
            // this lock held.
            lock (_lockobj) pairs = _elements.ToList();
            foreach (KeyValuePair<string, NamespaceEntry> pair in pairs)
            {
                ReadElement(qc, pair.Key, pair.Value, depth, list);
            }
        }

        internal void ReadElement(QueryContext qc, string name, NamespaceEntry entry, int depth, IChangeContainer list)
        {
            // A null name and entry mean this namespace's own element, using the name recorded by
            // the path walk and the entry this namespace hangs from.
            name = name ?? qc.NameInParent;
            entry = entry ?? _parententry;

            ReadOptions sarg = qc.Query;

            IEnumerable<NamespaceItem> items;
            if (entry != null)
            {
                items = ReadItems(entry, sarg);
            }
            else
            {
                // With no parent entry, as for a root, a single synthetic root item named $ stands
                // in.
                items = new NamespaceItem[] { new NamespaceItem(this, new ChangeRadical(Template.root)) };
                name = "$";
            }

            bool doderive;
            Change element;

            foreach (NamespaceItem item in items)
            {
                // Deleted items are skipped unless the query includes them.
                if (item.R.Kind == Template.delete && !qc.Query.IncludeDeleted) continue;

                element = new Change(name, item.R);
                list.AddElement(element);

                doderive = true;
                // Deleted items that are listed are never descended into.
                if (doderive && item.R.Kind == Template.delete) doderive = false;
                if (doderive && sarg.MaximumDepth.HasValue)
                {
                    // Children are read only below the depth limit. Example: MaximumDepth 1 from
                    // depth 0 lists the element and its children and stops; MaximumDepth 0 lists
                    // only the element.
                    doderive = depth < sarg.MaximumDepth.Value;
                }

                if (doderive)
                {
                    // Child elements are nested under this element, which acts as their container.
                    item.Namespace.ReadElements(qc, depth + 1, element);
                }
            }
        }

        internal void AddElements(WriteContext write)
        {
            foreach (Change element in write.Input.Elements)
            {
                // Each element gets its own nested context, disposed after its subtree is written;
                // elements whose context has no output container are skipped.
                using (WriteContext ctx = new WriteContext(write, element))
                {
                    if (ctx.OutputContainer != null) AddElement(ctx);
                }
            }
        }

        private void AddElement(WriteContext write)
        {
            string name;
            Change change;
            Namespace result = null;

            change = write.InputChange;
            name = change.Name;

            NamespaceEntry entry;
            NamespaceItem current;

            lock (_lockobj)
            {
                if (!_elements.TryGetValue(name, out entry))
                {
                    // A delete for an unknown name may be dropped; entry then stays null and
                    // nothing is added or descended.
                    if (change.Kind == Template.delete && write.Options.IgnoreIneffectiveDeletes)
                    {
                        write.DiscardOutput();
                    }
                    else
                    {
                        // A new name written with kind any is stored as a directory.
                        if (change.Kind == Template.any)
                        {
                            change = change.WithKind(Template.directory);
                            write.OutputChange.WithKind(change.Kind);
                        }

                        entry = new NamespaceEntry(this);
                        _elements.Add(name, entry);
                    }
                }
                else
                {
                    // For an existing name, kind any adopts the current item's radical and
                    // descends into its namespace without adding a version; a missing current item
                    // throws.
                    if (change.Kind == Template.any)
                    {
                        current = entry.GetCurrent();
                        if (current == null) throw new InvalidOperationException("E2743-15: namespace current item expected.");
                        result = current.Namespace;
                        change = change.WithRadical(current.R);
                        write.OutputChange.WithRadical(current.R);
                    }
                }

                if (entry == null)
                {
                    result = null;
                }
                else
                {
                    // Otherwise the write becomes a new version in the entry, which returns the
                    // namespace to descend into.
                    if (result == null) result = entry.Add(write);
                }
            }

            // Runs outside the lock, after the entry is updated and before any children are
            // written, and only for inserted or modified changes.
            ChangeDisposition outputDisposed = write.OutputDisposition;
            switch (outputDisposed)
            {
                case ChangeDisposition.Inserted:
                case ChangeDisposition.Modified:
                    Root.BeforeWriteChange(write);
                    break;
            }

            // Writes this change's nested elements into the child namespace, one level per
            // recursion.
            if (result != null) result.AddElements(write);
        }
    }
    #endregion
}
