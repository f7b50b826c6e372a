using System;
using System.Collections.Generic;

namespace DORLERIA.Comparers
{
    /// <summary>
    /// Name comparer that does not distinguish character casing.
    /// </summary>
    /// <remarks>Used for comparing file names.</remarks>
    public class FileNameComparer : IComparer<string>, IEqualityComparer<string>
    {
        /// <inheritdoc/>
        public int Compare(string x, string y)
        {
            // Invariant culture keeps ordering independent of the user's locale; "Inbox.XML" and
            // "inbox.xml" compare as 0.
            return StringComparer.InvariantCultureIgnoreCase.Compare(x, y);
        }

        /// <inheritdoc/>
        public bool Equals(string x, string y)
        {
            // Equality is defined through Compare so that both interfaces agree on which names
            // match.
            return Compare(x, y) == 0;
        }

        /// <inheritdoc/>
        public int GetHashCode(string obj)
        {
            // Must use the same comparer as Compare, otherwise names equal ignoring case could
            // hash into different buckets of a dictionary or set.
            return StringComparer.InvariantCultureIgnoreCase.GetHashCode(obj);
        }
    }
}
