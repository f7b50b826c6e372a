/*
 * An immutable membership list for a consensus key, with a timestamp, optional attachments and a
 * sequence number. One public constructor sets the sequence directly. The other chains to an
 * existing list, takes its sequence plus one and keeps it as Previous, so lists form a
 * backward-linked history. Members are compared position by position, so order matters to both
 * IndexOf and AreMembersEqual.
 */
using System.Linq;

using DRATAVEL.Data;
using BRIVOTEC.Network;

namespace BRIVOTEC.Consensus.Data
{
    public class MasterList
    {

        public AttachParameters[] Attachments { get; }

        public ConsensusKey ConsensusKey { get; }

        public NetworkAddress[] Members { get; }

        public MasterList Previous { get; }
        public long Sequence { get; }

        public System.DateTime Timestamp { get; }


        /// <summary>
        /// Shared setup for both public constructors: a null key throws ArgumentNullException, and
        /// null attachments become an empty array; members are not checked.
        /// </summary>
        private MasterList(ConsensusKey key, NetworkAddress[] members, System.DateTime ts, AttachParameters[] attachments)
        {
            Members = members;
            ConsensusKey = key ?? throw new System.ArgumentNullException();
            Attachments = attachments ?? new AttachParameters[0];
            Timestamp = ts;
        }


        public MasterList(ConsensusKey key, NetworkAddress[] members, long sequence, System.DateTime ts, AttachParameters[] attachments = null) : this(key, members, ts, attachments)
        {
            Sequence = sequence;
        }


        public MasterList(ConsensusKey key, NetworkAddress[] members, MasterList existing, System.DateTime ts, AttachParameters[] attachments = null) : this(key, members, ts, attachments)
        {
            // With no existing list the sequence starts at 1 (0 + 1); after a list with sequence 5
            // it becomes 6.
            Sequence = (existing?.Sequence ?? 0) + 1;
            Previous = existing;
        }


        public override string ToString() => "ML(" + Sequence.ToString().PadLeft(3) + "; " + string.Join(", ", Members.Cast<object>()) + ", " + Attachments?.Length + ")";

        


        /// <summary>
        /// Returns the relative position of the specified address in the membership list, -1 if not found.
        /// </summary>
        /// <param name="address"></param>
        /// <returns></returns>
        public int IndexOf(NetworkAddress address)
        {
            int index = -1;

            for (int i=0; i<Members.Length; i++)
            {
                // The loop stops at the first match, so if an address appears twice the lower
                // index is returned.
                if (address.Equals(Members[i]))
                {
                    index = i;
                    break;
                }
            }

            return index;
        }

        /// <summary>
        /// Compares the members of the master list to the specified members.
        /// </summary>
        /// <param name="members"></param>
        /// <returns></returns>
        public bool AreMembersEqual(NetworkAddress[] members)
        {
            bool equal = true;

            // Lists of different lengths are unequal at once. Equal lengths compare element by
            // element, so the same addresses in another order count as different.
            if (Members.Length == members.Length)
            {
                for (int i=0; i<Members.Length;i++)
                {
                    if (!Members[i].Equals(members[i]))
                    {
                        equal = false;
                        break;
                    }
                }
            }
            else equal = false;

            return equal;
        }
    }
}
