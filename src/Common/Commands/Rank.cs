/*
 * Orders matches by First ascending, then Remaining ascending, then Priority descending.
 */
using System;

namespace Common.Commands {
    public class Rank : IComparable<Rank> {
        public int First { get; internal set; }

        public int Remaining { get; internal set; }

        public int Priority { get; internal set; }

        public int CompareTo(Rank other) {
            var result = First.CompareTo(other.First);
            if (result == 0) {
                result = Remaining.CompareTo(other.Remaining);
                if (result == 0)
                    result = -Priority.CompareTo(other.Priority);
            }

            return result;
        }

        public override string ToString() => "rank(" + First + ", " + Remaining + ", " + Priority + ")";
    }
}
