/*
 * An access list of user and permission entries. WithEntry adds to this same list and returns it
 * for chaining. Normalize and Merge build new lists in which entries are grouped by permission in
 * ascending order, with distinct, sorted names inside each group.
 */
using Common;
using System.Collections.Generic;
using System.Linq;

namespace DORLERIA.Publications
{
    public class PublicationACL
    {
        private readonly List<PublicationACEntry> _entries;

        public IEnumerable<PublicationACEntry> Entries => _entries;

        public bool IsEmpty => 0 == _entries.Count;

        public PublicationACL() =>
            _entries = new List<PublicationACEntry>();

        /// <summary>
        /// The entries are copied into a list of this instance's own, so a lazy sequence from
        /// Normalize is evaluated once here.
        /// </summary>
        public PublicationACL(IEnumerable<PublicationACEntry> entries) => 
            _entries = entries.ToList();

        public string ToDebugString()
        {
            return _entries.Select(e => $"- {e.Permission,-8} {e.UPN}").ToSeparatorList("\n");
        }

        public PublicationACL WithEntry(PublicationACEntry entry)
        {
            _entries.Add(entry);

            return this;
        }

        public PublicationACL WithEntry(string upn, PublicationPermission permission)
        {
            WithEntry(new PublicationACEntry(upn, permission));

            return this;
        }

        public PublicationACL Normalize()
        {
            return new PublicationACL(Normalize(Entries));
        }

        public PublicationACL Merge(PublicationACL other)
        {
            var entries = Entries.Concat(other.Entries);

            return new PublicationACL(Normalize(entries));
        }

        public bool IsPermissionGranted(string upn, PublicationPermission permission)
        {
            // An entry grants any permission whose enum value is at or below its own. Names are
            // compared exactly, with case.
            return _entries.Any(e => e.UPN == upn && permission <= e.Permission);
        }

        /// <summary>
        /// Only entries with the same name and the same permission collapse; a user listed with two
        /// permissions keeps both entries. Each enumeration creates new entries, so every name is
        /// validated again.
        /// </summary>
        public static IEnumerable<PublicationACEntry> Normalize(IEnumerable<PublicationACEntry> entries)
        {
            var grouped = entries.GroupBy(e => e.Permission).OrderBy(e => e.Key);

            var result = from en in grouped
                         from u in en.Select(e => e.UPN).Distinct().OrderBy(u => u)
                         select new PublicationACEntry(u, en.Key);

            return result;
        }

        public string[] GetParticipantNames() => _entries.Select(e => e.UPN).ToArray();
    }
}
