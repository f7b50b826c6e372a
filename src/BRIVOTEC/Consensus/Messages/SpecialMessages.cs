/*
 * Messages outside the keyed family: a quota control message with an action, a byte count and
 * promises; a status message with a node's certificate, routing vector and last RTS time; and a
 * synchronize message that lists lost consensus keys.
 */
using System;
using System.Collections.Generic;
using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Consensus.Messages.Abstract;
using BRIVOTEC.Network;

namespace BRIVOTEC.Consensus.Messages
{
    /// <summary>
    /// Derives from ContingentMessage and not from ConsensusMessage, so a test for ConsensusMessage
    /// does not match it.
    /// </summary>
    public class QuotaControlMessage : ContingentMessage
    {
        public const ushort TypeID = 18;
        public QuotaInquiryAction Action;
        public long BytesAffected;
        public List<QuotaPromise> Promises;
    }

    public class StatusMessage : ConsensusMessage
    {
        public const ushort TypeID = 81;
        public StatusIntent Intent;
        public Security.Data.Certificate Certificate;
        public RoutingVector Routing;
        public DateTime LastRTS;
        public Security.Data.Certificate[] OtherCertificates;
        public override string ToString() => GetType().Name + "(" + Sender?.ToString() + "," + Recipient?.ToString() + "," + Intent.ToString() + ")";
    }

    internal class SynchronizeMessage : ConsensusMessage
    {
        public const ushort TypeID = 17;
        public ConsensusKey[] Lost;
        public DateTime Last;

        public Security.Data.Certificate Certificate;
        public RoutingVector Routing;

        /// <summary>
        /// Prints the count of lost keys, which is blank when Lost is null.
        /// </summary>
        public override string ToString() => GetType().Name + "(" + Sender?.ToString() + "," + Recipient?.ToString() + ", " + Lost?.Length + ")";
    }
}
