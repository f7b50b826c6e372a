/*
 * Keeps the version history of one named entry inside a parent Namespace. Add fills in a missing
 * author, change-time and incarnation on each write, then files the radical in _changes under its
 * change-time. GetCurrent treats the first entry as the current version. Each incarnation time
 * maps to its own ChildNamespace in _incarnations, so versions sharing an incarnation share one
 * child namespace. GetCurrent and GetItemsInRange read versions within time bounds, and
 * ToDebugString prints either list.
 */
using DORLERIA.Changes;
using DORLERIA.Comparers;
using DORLERIA.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace DORLERIA.Namespaces
{
    class NamespaceEntry
    {
        public Namespace Parent { get; private set; }

        /// <summary>
        /// One child namespace per incarnation time, created on first use by GetIncarnation.
        /// </summary>
        readonly Dictionary<DateTime, Namespace> _incarnations;

        /// <summary>
        /// Keyed by change-time and ordered by DescendingDateTimeComparer; SortedList keeps at most
        /// one version per change-time.
        /// </summary>
        readonly SortedList<DateTime, NamespaceItem> _changes;

        public NamespaceEntry(Namespace parent)
        {
            Parent = parent;
            _incarnations = new Dictionary<DateTime, Namespace>();
            _changes = new SortedList<DateTime, NamespaceItem>(new DescendingDateTimeComparer());
        }

        /// <summary>
        /// Bit 1 of options prints incarnations and bit 2 prints versions as well; options 0 prints
        /// versions only, 1 incarnations only, 3 both.
        /// </summary>
        internal string ToDebugString(int depth, int options)
        {
            bool displayincarnations = (1 & options) != 0;
            bool displayall = (2 & options) != 0;

            // depth++ pads this level with the old depth, and nested namespaces get depth + 1
            // after the increment; depth 2 gives two spaces here and depth 4 below.
            string pad = new string(' ', depth++);

            StringBuilder sb = new StringBuilder();

            if (displayincarnations)
            {
                sb.AppendLine(pad + "incarnations");
                foreach (var kvp in _incarnations)
                {
                    var ns = kvp.Value;

                    var datestring = (pad + kvp.Key.Encode()).PadRight(40);
                    sb.Append(datestring);
                    sb.AppendLine(ns.ToString());

                }
            }

            if (displayall || !displayincarnations)
            {
                sb.AppendLine(pad + "versions");
                foreach (var kvp in _changes)
                {
                    var nsitem = kvp.Value;
                    var ns = nsitem.Namespace;

                    var datestring = (pad + kvp.Key.Encode()).PadRight(40);
                    sb.Append(datestring);

                    sb.Append(ns.ToString().PadRight(24));

                    sb.Append(nsitem.R.Kind.ToString().PadRight(12));

                    sb.AppendLine();

                    if (!ns.IsEmpty)
                    {
                        sb.Append(ns.ToDebugString(depth + 1, 0));
                    }
                }
            }
            return sb.ToString();
        }

        public Namespace Add(WriteContext write)
        {
            Change input;

            ChangeRadical ir;

            DateTime incarnation, changetime;

            ValidateWriteContext(write, out input, out ir, out changetime, out incarnation);

            NamespaceItem nsitem;

            ChangeDisposition disposition;

            // A new change-time is reported as added if it becomes the current version, and as
            // history if a newer version already exists.
            if (!_changes.TryGetValue(changetime, out nsitem))
            {
                nsitem = AddChange(changetime, GetIncarnation(incarnation), ir);
                if (nsitem == GetCurrent())
                {
                    disposition = ChangeDisposition.added;
                }
                else
                {
                    disposition = ChangeDisposition.history;
                }
            }
            else if (input.Kind == Template.delete
                && nsitem.R.Kind != Template.delete)
            {
                _changes.Remove(changetime);
                nsitem = AddChange(changetime, GetIncarnation(incarnation), ir);
                disposition = ChangeDisposition.deleted;
            }
            else
            {
                disposition = ChangeDisposition.unmodified;
                ir = nsitem.R;
            }

            // The output reports the radical actually stored, which may differ from the input
            // after validation or on a repeat.
            write.UpdateOutput(ir, disposition);

            return nsitem.Namespace;
        }

        /// <summary>
        /// Returns the first version whose change-time is not after notafter, or null if none; with
        /// versions at 10:00 and 12:00 and notafter 11:00, the 10:00 version is returned.
        /// </summary>
        public NamespaceItem GetCurrent(DateTime? notafter = null)
        {
            IEnumerable<KeyValuePair<DateTime, NamespaceItem>> ienum = _changes;

            if (notafter != null)
            {
                ienum = ienum.Where(e => e.Key <= notafter.Value);
            }

            return ienum.Select(e => e.Value).FirstOrDefault();
        }

        /// <summary>
        /// Both bounds are inclusive, and either may be null to leave that side open.
        /// </summary>
        public IEnumerable<NamespaceItem> GetItemsInRange(DateTime? notafter = null, DateTime? notbefore = null)
        {
            IEnumerable<KeyValuePair<DateTime, NamespaceItem>> ienum = _changes;

            if (notafter != null)
            {
                ienum = ienum.Where(e => e.Key <= notafter);
            }

            if (notbefore != null)
            {
                ienum = ienum.Where(e => e.Key >= notbefore.Value);
            }

            return ienum.Select(e => e.Value);
        }

        void ValidateWriteContext(WriteContext write,
            out Change c, out ChangeRadical r,
            out DateTime t, out DateTime j)
        {
            c = write.InputChange;

            r = c.R;
            switch (r.Kind)
            {
                // The any kind is rejected before any field is filled in.
                case Template.any:
                    throw new ArgumentException($"E2743-10: DORLERIA radical kind {r.Kind} was unexpected.");
                default:
                    break;
            }

            // The change-time must be settled before the incarnation, because a missing
            // incarnation defaults to the change-time.
            r = ValidateAuthor(write, r);
            r = ValidateChangeTime(write, r);
            t = r.ChangeTime.Value;
            r = ValidateIncarnation(write, r);
            j = r.Incarnation.Value;
        }

        ChangeRadical ValidateAuthor(WriteContext write, ChangeRadical r)
        {
            if (r.Author == null)
            {
                r = r.WithAuthor(write.InputChangeSet.Author);
            }

            return r;
        }

        ChangeRadical ValidateChangeTime(WriteContext write, ChangeRadical r)
        {
            // ForceChangeSetChangeTime replaces even an existing change-time with the output
            // change set's time.
            if (r.ChangeTime == null || write.Options.ForceChangeSetChangeTime)
            {
                r = r.WithChangeTime(write.OutputChangeSet.ChangeTime);
            }

            if (r.ChangeTime == null)
            {
                throw new ArgumentException($"E2743-11: DORLERIA change-time is required.");
            }

            return r;
        }

        ChangeRadical ValidateIncarnation(WriteContext write, ChangeRadical r)
        {
            // A write without an incarnation continues the current version's incarnation, unless
            // there is no version or the current one is a delete, in which case it starts a new
            // incarnation at its own change-time.
            if (r.Incarnation == null)
            {
                DateTime? incarn;
                var current = GetCurrent();
                if (current != null)
                {
                    if (current.R.Kind != Template.delete)
                    {
                        incarn = current.R.Incarnation;
                    }
                    else
                    {
                        incarn = r.ChangeTime;
                    }
                }
                else
                {
                    incarn = r.ChangeTime;
                }


                r = r.WithIncarnation(incarn);
            }

            if (r.Incarnation == null)
            {
                throw new ArgumentException($"E2743-12: DORLERIA incarnation required.");
            }

            return r;
        }

        /// <summary>
        /// Versions with the same incarnation time get the same child namespace, so their contents
        /// live in one place.
        /// </summary>
        Namespace GetIncarnation(DateTime j)
        {
            Namespace result;

            if (!_incarnations.TryGetValue(j, out result))
            {
                _incarnations.Add(j, result = new ChildNamespace(this));
            }

            return result;
        }

        NamespaceItem AddChange(DateTime t, Namespace destination, ChangeRadical r)
        {
            NamespaceItem item = new NamespaceItem(destination, r);

            // SortedList.Add throws on a duplicate key; Add reaches this only after a lookup miss
            // or after removing the old entry.
            _changes.Add(t, item);

            return item;
        }
    }

}
