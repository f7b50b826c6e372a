using System;
using System.Collections.Generic;
using System.Linq;

namespace BRIVOTEC.Consensus.Data
{
    /// <summary>
    /// Equality and hashing use only the joined address string, so the same members in the same
    /// order give equal identifiers.
    /// </summary>
    public class CycleIdentifier
    {


        /// <summary>
        /// An identifier for the membership list, a concatenation of the node addresses.
        /// </summary>
        public string ID { get; }


        /// <summary>
        ///  The address for the cycle nodes.
        /// </summary>
        public BRIVOTEC.Network.NetworkAddress[] Members { get; }


        public CycleIdentifier(IEnumerable<BRIVOTEC.Network.NetworkAddress> members)
        {
            Members = members.ToArray();
            // Example: members A, B and C produce the ID "A:B:C". Reordering the members changes
            // the identifier.
            ID = string.Join(":", Members.Select(c => c));
        }


        public override string ToString() => "C(" + ID + ")";

        public override int GetHashCode() => ID.GetHashCode();

        public bool Equals(CycleIdentifier other) => Equals((object)other);

        public override bool Equals(object obj) => (obj is CycleIdentifier id) ? ID.Equals(id.ID, StringComparison.InvariantCulture) : false;
    }
}
