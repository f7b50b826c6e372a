using System.Threading.Tasks;
using DORLERIA.Streams;
using DORLERIA.Streams.IO;

namespace DORLERIA.Repositories
{
    /// <summary>Reads the bytes of a segment map from the repositories its segments name.</summary>
    public interface IRepositoryReader
    {
        int Read(StreamSegmentMap map, long position, byte[] buffer, int offset, int count);
        Task<RepositoryReadResult> ReadAsync(StreamSegmentMap map, long position, byte[] buffer, int offset, int count);
    }
}
