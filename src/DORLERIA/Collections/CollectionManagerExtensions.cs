using System.IO;
using System.Threading.Tasks;
using DORLERIA.Collections.Data;
using Common;

namespace DORLERIA.Collections
{
    /// <summary>
    /// Locking and opening a workspace file by its path string.
    /// </summary>
    public static class CollectionManagerExtensions
    {
        /// <summary>
        /// Requests a shared or exclusive lock on a file of the workspace.
        /// </summary>
        public static ILockWaiter Lock(this ICollectionManager collections, string filename, bool exclusive, LockDomain domain = LockDomain.Local)
        {
            return collections.Lock(PathBuilder.Parse(filename), new LockParameters() { Exclusive = exclusive, Domain = domain });
        }

        /// <summary>
        /// Opens a file of the workspace.
        /// </summary>
        public static Task<Stream> OpenFile(this ICollectionManager collections, string filename, FileMode mode, FileAccess access)
        {
            return collections.OpenFile(PathBuilder.Parse(filename), new FileOpenParameters() { Mode = mode, Access = access });
        }
    }
}
