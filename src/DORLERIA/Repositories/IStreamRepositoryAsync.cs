using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace DORLERIA.Repositories
{
    /// <summary>Stores and fetches content-addressed streams of a repository asynchronously.</summary>
    public interface IStreamRepositoryAsync
    {
        /// <summary>Opens the stream stored under the key.</summary>
        Task<Stream> Get(byte[] streamkey, object parameters = null);
        /// <summary>The keys among <paramref name="streamkeys"/> that the repository lacks.</summary>
        Task<IEnumerable<byte[]>> Head(IEnumerable<byte[]> streamkeys);
        /// <summary>Stores a stream and returns its key.</summary>
        Task<byte[]> Put(Stream source, object parameters = null);
    }
}
