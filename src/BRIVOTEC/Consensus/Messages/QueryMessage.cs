/*
 * Keyed message used both as query and as response. The response copies the request's key and sets
 * Attachments, which is null when there were no results.
 */
using System.Numerics;
using BRIVOTEC.Consensus.Abstract;
using BRIVOTEC.Consensus.Messages.Abstract;
using BRIVOTEC.Network;
using DRATAVEL.Data;

namespace BRIVOTEC.Consensus.Messages
{
    public class QueryMessage : KeyMessage
    {
        public const ushort TypeID = 33;
        public QueryParameters Parameters;
        public System.Collections.Generic.List<AttachResult> Attachments;
    }
}
