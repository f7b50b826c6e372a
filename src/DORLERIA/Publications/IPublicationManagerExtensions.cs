/*
 * Looks up one publication by identifier through IPublicationManager.Search and returns the first
 * record, or null when nothing matches.
 */
using DORLERIA.Publications.Data;
using System.Linq;
using System.Threading.Tasks;

namespace DORLERIA.Publications
{
    public static class IPublicationManagerExtensions
    {
        public static async Task<PublicationStatusRecord> Search(
            this IPublicationManager pubman, string pubid)
        {
            // With DORLERIAPublicationManager a null pubid sets no filter, so the first of all
            // publications comes back.
            var q = new PublicationSearchParameters
            {
                PublicationIdentifier = pubid
            };
            var r = await pubman.Search(q);

            return r.Records.FirstOrDefault();
        }
    }
}
