/*
 * A link from a publication to another, with relation, repository location and icon; the
 * two-argument constructor fills only identifier and relation.
 */
namespace DORLERIA.Publications.Data
{
    #region PublicationReference

    public class PublicationReference
    {
        #region 1.1. Properties.

        public string IconRID;

        public string PublicationIdentifier;

        public string Relation;

        public string RepositoryLocation;

        #endregion
        public PublicationReference()
        {
        }

        public PublicationReference(string uri, string relation)
        {
            this.PublicationIdentifier = uri;
            this.Relation = relation;
        }
    }

    #endregion
}
