using System.Collections.Generic;

namespace DORLERIA.Security
{
    /// <summary>
    /// The protection keys known for a collection, handed from its security to its replicator.
    /// </summary>
    public class CollectionProtectionKeySet
    {
        public List<ICollectionProtectionKey> CPKs { get; set; } = new List<ICollectionProtectionKey>();
    }
}
