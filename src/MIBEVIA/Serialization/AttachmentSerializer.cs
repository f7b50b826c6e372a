using System;
using Serialization.OBTANOR;
using MIBEVIA.Configuration;

namespace MIBEVIA.Serialization
{
    /// <summary>
    /// Binary serializer of the consensus attachments (registrations, account states, coins in
    /// flight and receipts, memberships), by the consensus attachment type set.
    /// </summary>
    public class AttachmentSerializer : S4450SerializerBase
    {
        private static readonly Lazy<SerializationTagMap> _tagmap = new Lazy<SerializationTagMap>(() => new SerializationTagMap(new MIBEVIA_ConsensusAttachment_TypeSet()));

        public override SerializationTagMap Map => _tagmap.Value;
    }
}
