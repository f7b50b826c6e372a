/*
 * Keyed message that tells a node it is owner or backup for a key. It carries the master list, a
 * disposition, and the last-modified time of the sender's own token, or the DateTime default when
 * the sender has no token.
 */
using System;
using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Consensus.Messages.Abstract;
using BRIVOTEC.Network;

namespace BRIVOTEC.Consensus.Messages
{
    public class MasterMessage : KeyMessage
    {
        public const ushort TypeID = 5;
        public MasterDisposition Disposition;
        public MasterList List;
        public DateTime LastModified;

        public override string ToString() => GetType().Name + "(" + Sender?.ToString() + "," + Recipient?.ToString() + "," + Disposition.ToString() + ")";
    }
}
