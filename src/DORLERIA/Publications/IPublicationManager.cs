using System.Threading.Tasks;

using DORLERIA.Publications.Data;

namespace DORLERIA.Publications
{
    /// <summary>
    /// The inventory's record of publications: what happened to each (published, honored, ...) and the
    /// references between them.
    /// </summary>
    public interface IPublicationManager
    {
        /// <summary>
        /// Records an event of the publication <paramref name="pubid"/>.
        /// </summary>
        Task Report(string pubid, PublicationEventKind kind, PublicationReportParameters p = null);

        Task<PublicationStatusResult> Search(PublicationSearchParameters q);

        /// <summary>
        /// Writes the records kept so far.
        /// </summary>
        Task Save();
    }
}
