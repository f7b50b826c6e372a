using System;
using Serialization.OBTANOR;
using MIBEVIA.Configuration;

namespace MIBEVIA.Serialization
{
    /// <summary>
    /// Binary serializer of the service messages (and the account book types they carry), by the
    /// message type set.
    /// </summary>
    public class MessageSerializer : S4450SerializerBase
    {
        private static readonly Lazy<SerializationTagMap> _tagmap = new Lazy<SerializationTagMap>(() => new SerializationTagMap(new MIBEVIA_Message_TypeSet()));

        public override SerializationTagMap Map => _tagmap.Value;
    }
}
