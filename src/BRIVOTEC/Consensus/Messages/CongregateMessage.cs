/*
 * Keyed message that MessageFactory.CreateCongregate sends to the next available node on the
 * cycle. It carries the distributed state's direction, tokens, report summary, time-ordered
 * routing records and waiting addresses.
 */
using BRIVOTEC.Network;
using BRIVOTEC.Consensus.Messages.Abstract;
using BRIVOTEC.Consensus.Data;

namespace BRIVOTEC.Consensus.Messages
{
    public sealed class CongregateMessage : KeyMessage
    {
        public const ushort TypeID = 2;

        public CongregationDirection Direction;
        public CongregationToken[] Tokens;
        public Report[] Reports;
        /// <summary>
        /// This is a time-sequenced record of routing vector changes.
        /// </summary>
        public RoutingRecord[] Routing;
        public NetworkAddress[] Waiters;

        public override string ToString()
        {
            // Direction is shortened to its first letter, so Left prints as L. A null array prints
            // as an empty field, because ?.Length yields null and concatenation treats null as
            // empty.
            return GetType().Name + "(" + Sender?.ToString() + "," + Recipient?.ToString() + ","
                + Direction.ToString().Substring(0,1) + "," + Tokens?.Length + "," + Routing?.Length + "," + Waiters?.Length + ")";
        }
    }
}
