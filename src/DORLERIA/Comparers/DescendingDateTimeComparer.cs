using System;
using System.Collections.Generic;
using System.Linq;

namespace DORLERIA.Comparers
{
    /// <summary>
    /// Sort date time values from latest to fist.
    /// </summary>
    public class DescendingDateTimeComparer : IComparer<DateTime>
    {

        /// <inheritdoc/>
        public int Compare(DateTime x, DateTime y)
        {
            // Arguments are swapped so later values sort first; comparing ticks ignores
            // DateTimeKind, so a UTC and a local value with equal ticks compare equal.
            return y.Ticks.CompareTo(x.Ticks);
        }
    }
}
