/*
 * Merges changes from several change sets into one aggregate change set, stored in a tree keyed by
 * path. Each WithChange stores a change at its path, keeps the latest change time seen, and
 * discards any change set already built so the next read rebuilds it. WithOriginalChangeSet
 * records source IDs, which are returned in ascending order without duplicates. Building clones
 * every stored change and fills tree nodes that have no change with placeholder elements.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common;
using DORLERIA.Changes;

namespace DORLERIA.FileSystems.Aggregation
{
    class ChangeSetAggregation
    {
        private Lazy<ChangeSet> _changeset;
        private HashSet<int> _csidlist;

        public ChangeSet ChangeSet => _changeset.Value;
        private Tree<Change> Tree { get; }
        private string UserName { get; }
        private DateTime ChangeTime { get; set; }
        public IEnumerable<int> ChangeSetIDs => _csidlist.OrderBy(e => e);

        public ChangeSetAggregation(string username)
        {
            InvalidateChangeSet();
            Tree = new Tree<Change>();
            UserName = username;
            _csidlist = new HashSet<int>();
        }

        public ChangeSetAggregation WithChange(IEnumerable<string> path, Change c)
        {
            InvalidateChangeSet();
            Tree.Set(path, c);
            // A missing ChangeTime counts as DateTime's default, so it never lowers the maximum.
            ChangeTime = ChangeTime < (c.ChangeTime ?? default) ? (c.ChangeTime ?? default) : ChangeTime;
            return this;
        }
        public ChangeSetAggregation WithOriginalChangeSet(int changesetid)
        {
            _csidlist.Add(changesetid);
            return this;
        }

        private void InvalidateChangeSet()
        {
            // A Lazy that hasn't been evaluated yet is kept. It is replaced only when none exists
            // or when one was already built.
            if (_changeset?.IsValueCreated ?? true)
            {
                _changeset = new Lazy<ChangeSet>(ValidateChangeSet);
            }
        }
        private ChangeSet ValidateChangeSet()
        {
            var result = ChangeSetFactory.CreateChangeSet().WithAuthor(UserName);
            Populate(result, Array.Empty<string>());
            result.ChangeTime = ChangeTime;
            result.IsAggregate = true;
            return result;
        }
        private void Populate(IChangeContainer result, IEnumerable<string> path)
        {
            foreach (var node in Tree.Children(path))
            {
                var c = node.Value;
                if (c != default)
                {
                    c = c.Clone(default(string));
                }
                else
                {
                    // An intermediate node with no change of its own gets a placeholder of invalid
                    // kind, named after the last element of its path.
                    c = ChangeSetFactory.Any(node.Path.Last(), Template.invalid);
                }
                result.AddElement(c);
                // The recursion nests the node's children under the element just added, which
                // mirrors the tree.
                Populate(c, path.Append(c.Name));
            }
        }
    }
}
