using System.IO;

namespace DORLERIA.Local
{
    /// <summary>
    /// Opens local files for modification in place.
    /// </summary>
    public interface ILocalFileSystemModifyAccess
    {
        /// <summary>
        /// Opens (or creates) the file of an absolute file: URI for reading and writing.
        /// </summary>
        Stream OpenModifyStream(string path);
    }
}
