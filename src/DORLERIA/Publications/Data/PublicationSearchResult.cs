/*
 * Publication records and manifest headers found at one location.
 */
namespace DORLERIA.Publications.Data
{
    #region PublicationSearchResult

    public class PublicationSearchResult
    {
        public string Location;

        public PublicationRecord[] Publications;

        public PublicationManifestHeader[] Manifests;
    }

    #endregion
}
