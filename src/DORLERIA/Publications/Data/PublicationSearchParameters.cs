/*
 * Search criteria for publications; only an identifier can be given.
 */
namespace DORLERIA.Publications.Data
{
    #region PublicationSearchParameters

    public class PublicationSearchParameters
    {
        public string PublicationIdentifier;
    }

    #endregion
}
