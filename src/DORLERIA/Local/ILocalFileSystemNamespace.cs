using System.Collections.Generic;

namespace DORLERIA.Local
{
    /// <summary>
    /// A namespace anchored in a directory of the local file system.
    /// </summary>
    public interface ILocalFileSystemNamespace
    {
        /// <summary>
        /// Gets the directory the namespace is anchored in.
        /// </summary>
        string BasePath { get; }

        /// <summary>
        /// Gets the local path of the element path (it must stay within the base path).
        /// </summary>
        string GetLocalPath(IEnumerable<string> rn);
    }
}
