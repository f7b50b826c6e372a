using System.IO;
using System.Threading.Tasks;

namespace CUBE4744.Monitoring.Abstract
{
    /// <summary>
    /// Content the viewer renders on request, written to a destination stream.
    /// </summary>
    public interface IContentReader
    {
        string ContentType { get; }

        Task Read(Stream destination);
    }
}
