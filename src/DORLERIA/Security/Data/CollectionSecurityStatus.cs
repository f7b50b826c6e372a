using DORLERIA.Publications.Data;

namespace DORLERIA.Security.Data
{
    /// <summary>
    /// The protection key found for a collection, the publication that carries it, and the search it came from.
    /// </summary>
    public class CollectionSecurityStatus
    {
        public bool IsAvailable;

        public CollectionProtectionKey CPK;

        public PublicationManifestHeader Publication;

        public PublicationSearchResult SearchResult;
    }
}
