using System;
using Serialization.OBTANOR;
using MIBEVIA.Configuration;

namespace MIBEVIA.Serialization
{
    /// <summary>
    /// Binary serializer of the account book types (blocks, records, amounts, signatures), by the
    /// account book type set.
    /// </summary>
    public class BlockSerializer : S4450SerializerBase
    {
        private static readonly Lazy<SerializationTagMap> _tagmap = new Lazy<SerializationTagMap>(() => new SerializationTagMap(new MIBEVIA_AccountBook_TypeSet()));

        public override SerializationTagMap Map => _tagmap.Value;
    }
}
