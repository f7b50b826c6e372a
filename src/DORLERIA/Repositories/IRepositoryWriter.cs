using System.Threading.Tasks;
using DORLERIA.Streams;

namespace DORLERIA.Repositories
{
    /// <summary>Persists the content a locator names into the bound repositories.</summary>
    public interface IRepositoryWriter
    {
        /// <summary>Largest fragment the writer uploads at once.</summary>
        long MaximumFragmentLength { get; }
        /// <summary>Writes the content and returns its persistent locator.</summary>
        IStreamLocator Write(IStreamLocator locator);
        Task<IStreamLocator> WriteAsync(IStreamLocator locator);
    }
}
