using DORLERIA.Collections.Abstract;
using DORLERIA.FileSystems;
using Security.Context;

namespace DORLERIA.Collections
{
    /// <summary>Supplies what a collection entry needs from its workspace to open its file system.</summary>
    internal interface ICollectionFactory
    {
        /// <summary>The security context an entry mounts with when its parameters name none.</summary>
        ISecurityContext GetDefaultSecurityContext(CollectionEntry entry);
        /// <summary>Creates the file system (projector) of an entry.</summary>
        IFileSystemProjector CreateFileSystem(CollectionEntry entry);
    }
}
