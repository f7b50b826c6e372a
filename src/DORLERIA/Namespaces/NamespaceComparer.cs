/*
 * Computes the difference between two namespace trees as a change set by walking both trees at
 * once. Difference creates an empty change set and hands the two roots to Recurse, which
 * merge-walks the name-sorted children of each level. For each name it picks an action: delete
 * when only a has it, pass when only b has it, and the Strategy's verdict when both have it. The
 * Strategy may then rewrite that action, and the chosen change is added, with matched or passed
 * containers walked again below it. The ChangeSet overload wraps each set in its own RootNamespace
 * so the same walk applies.
 */
using DORLERIA.Changes;
using DORLERIA.Comparers;
using DORLERIA.Extensions;
using DORLERIA.Namespaces.Strategies;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DORLERIA.Namespaces
{
    public class NamespaceComparer
    {
        /// <summary>
        /// Read for every compared name during the walk, so it controls conflict resolution, action
        /// conversion and whether container times are dropped.
        /// </summary>
        public NamespaceComparerStrategy Strategy { get; set; }

        /// <summary>
        /// Must order names the same way NamespaceNode.GetChildren(true) sorts them (also
        /// FileNameComparer), or the merge walk in Recurse pairs the wrong names.
        /// </summary>
        private IComparer<string> _namecompare = new FileNameComparer();

        public NamespaceComparer()
        {
            Strategy = new DefaultNamespaceComparerStrategy();
        }

        public override string ToString() => this.GetType().Name;

        /// <summary>
        /// Because of the Conditional attribute, calls to Trace are dropped unless the VERBOSE
        /// symbol is defined; depth indents by three spaces per level, so depth 2 gives six.
        /// </summary>
        [System.Diagnostics.Conditional("VERBOSE")]
        void Trace(int depth, string format, params object[] args)
        {
            Common.Log.Debug("[" + this?.ToString() + "] " + new string(' ', 3*depth) + format, args);
        }

        /// <summary>
        /// Names present only in a become delete changes, names present only in b are copied from
        /// b, and names in both follow the strategy; the roots themselves are not compared.
        /// </summary>
        public ChangeSet Difference(INamespaceNode a, INamespaceNode b)
        {
            var changeSet = ChangeSetFactory.CreateChangeSet();

            Recurse(changeSet, a, b, 0);

            return changeSet;
        }

        public ChangeSet Difference(ChangeSet a, ChangeSet b)
        {
            // Each set gets its own fresh RootNamespace, so the two inputs cannot affect each
            // other while being read as trees.
            var ra = new RootNamespace().WithChangeSet(a);
            var rb = new RootNamespace().WithChangeSet(b);

            return Difference(new NamespaceNode(ra), new NamespaceNode(rb));
        }
        /// <summary>
        /// move means the enumerator must advance before the next comparison, value means Current
        /// holds an unconsumed node, and eof means that list is exhausted.
        /// </summary>
        enum State { move, value, eof }

        /// <summary>
        /// Merge-walks both child lists in name order, so both must be sorted by the same comparer
        /// as _namecompare or matching names are missed. Returns true only when at least one change
        /// was found at or below this level.
        /// </summary>
        bool Recurse(IChangeContainer container, INamespaceNode a, INamespaceNode b, int depth = 0)
        {
            // Counts changes made at this level plus child levels that reported changes; only
            // whether it is above zero is returned.
            int diffcount = 0;
            IEnumerator<INamespaceNode>
                ait = a.GetChildren(true).GetEnumerator(),
                bit = b.GetChildren(true).GetEnumerator();

            // Both start as move so the first pass fetches the first child from each list.
            State astate = State.move, bstate = State.move;

            while (true)
            {
                // Only a side that consumed its node advances, so an unmatched node stays and is
                // compared again with the other side's next node.
                if (astate == State.move) astate = ait.MoveNext() ? State.value : State.eof;
                if (bstate == State.move) bstate = bit.MoveNext() ? State.value : State.eof;

                // An exhausted side becomes NullNode, so the checks below need no null tests.
                var anode = astate == State.value ? ait.Current : NamespaceNode.NullNode;
                var bnode = bstate == State.value ? bit.Current : NamespaceNode.NullNode;

                var actioncode = NamespaceComparerActionCode.none;

                // The loop ends only once both lists are exhausted.
                if (anode.IsNull && bnode.IsNull) break;

                if (anode.IsNull)
                {
                    actioncode = NamespaceComparerActionCode.pass;
                    bstate = State.move;
                }
                else if (bnode.IsNull)
                {
                    actioncode = NamespaceComparerActionCode.delete;
                    astate = State.move;
                }
                else
                {
                    var aname = anode.Path.Last();
                    var bname = bnode.Path.Last();

                    // Example: a has [x, y] and b has [y, z]. First x < y gives delete x and a
                    // advances. Then y equals y and goes to the strategy. Finally a is at eof, so
                    // z gives pass.
                    int order = _namecompare.Compare(aname, bname);
                    if (order < 0)
                    {
                        actioncode = NamespaceComparerActionCode.delete;
                        astate = State.move;
                    }
                    else if (order > 0)
                    {
                        actioncode = NamespaceComparerActionCode.pass;
                        bstate = State.move;
                    }
                    else
                    {
                        actioncode = CompareChanges(ait.Current.R, bit.Current.R);
                    }
                }

                // anchor and panchor are the pair handed to the recursive call; leaving anchor as
                // NullNode makes every child of panchor look b-only, so a passed container's whole
                // subtree is copied as passes.
                Change change = null;
                INamespaceNode anchor = NamespaceNode.NullNode;
                INamespaceNode panchor = NamespaceNode.NullNode;
                // conclude decides whether change is added to container; recurse decides whether
                // the level below is walked.
                bool conclude = true, recurse = true;

                // The strategy sees both nodes and may replace the action picked by name matching.
                actioncode = Strategy.ConvertAction(actioncode, anode, bnode);

                switch (actioncode)
                {
                    case NamespaceComparerActionCode.delete:
                        // An a entry that is already a delete yields no new delete change and is
                        // not counted.
                        if (anode.R.Kind != Template.delete)
                        {
                            change = ChangeSetFactory.Delete(anode.Path.Last());
                            diffcount++;
                        }
                        else
                        {
                            conclude = false;
                        }
                        astate = State.move;
                        recurse = false;
                        break;
                    // A change copied from a is built so children can attach to it, but it is only
                    // added if the recursive call finds changes beneath it.
                    case NamespaceComparerActionCode.skip:
                        change = CopyChange(anode);
                        conclude = false;
                        anchor = anode; panchor = bnode;
                        bstate = State.move;
                        astate = State.move;
                        break;
                    // Only b advances, because a's current node has not been matched yet.
                    case NamespaceComparerActionCode.pass:
                        change = CopyChange(bnode);
                        panchor = bnode;
                        bstate = State.move;
                        diffcount++;
                        break;
                    case NamespaceComparerActionCode.replace:
                        change = CopyChange(bnode);
                        anchor = anode; panchor = bnode;
                        bstate = State.move;
                        astate = State.move;
                        diffcount++;
                        break;
                    case NamespaceComparerActionCode.update:
                        // The update case is for updating a container. In this case the change-time
                        // is not preserved.
                        change = CopyChange(bnode).WithChangeTime(null);
                        anchor = anode; panchor = bnode;
                        bstate = State.move;
                        astate = State.move;
                        diffcount++;
                        break;
                    // Both sides are consumed with nothing added and nothing walked below.
                    case NamespaceComparerActionCode.none:
                        bstate = State.move;
                        astate = State.move;
                        recurse = false;
                        conclude = false;
                        break;
                    default:
                        anchor = anode; panchor = bnode;
                        bstate = State.move;
                        astate = State.move;
                        break;
                }

                // Child differences are added to change itself, so the result nests like the tree.
                if (recurse)
                {
                    if (Recurse(change, anchor, panchor, depth + 1))
                    {
                        // Changes found below force the parent change in, even for skip, and count
                        // as one difference at this level.
                        conclude = true;
                        diffcount++;
                    }
                }
                

                if (conclude) container.AddElement(change);
            }

            return diffcount > 0;
        }

        NamespaceComparerActionCode CompareChanges(ChangeRadical ra, ChangeRadical rb)
        {
            return Strategy.ResolveConflict(ra, rb);
        }

        /// <summary>
        /// The change takes the node's last path segment as its name and the node's radical.
        /// Containers lose their times when the strategy merges directories.
        /// </summary>
        Change CopyChange(INamespaceNode node)
        {
            var change = ChangeSetFactory.Change(node.Path.Last(), node.R);
            if (change.Kind.IsContainer() && Strategy.MergeDirectories)
            {
                change = change.WithNoTimes();
            }

            return change;
        }

        bool AreEqualRadicals(ChangeRadical a, ChangeRadical b)
        {
            // A missing time counts as DateTime.MinValue, so two radicals that both lack a time
            // compare equal on it.
            var ct1 = a.ChangeTime ?? DateTime.MinValue;
            var ct2 = b.ChangeTime ?? DateTime.MinValue;

            var inc1 = a.Incarnation ?? DateTime.MinValue;
            var inc2 = b.Incarnation ?? DateTime.MinValue;

            return a.Kind == b.Kind && ct1 == ct2 && inc1 == inc2;
        }
    }
}
