using System.Threading.Tasks;

using DORLERIA.Publications.Data;

namespace DORLERIA.Publications
{
    /// <summary>
    /// Reads the publications of one anchor chunk by chunk.
    /// </summary>
    public interface IPublicationEnumerator
    {
        /// <summary>
        /// The next chunk of records; an empty one when all were read. A <paramref name="chunksize"/> of 0 lets
        /// the repository choose.
        /// </summary>
        Task<PublicationRecord[]> ReadNext(int chunksize = 0);
    }
}
