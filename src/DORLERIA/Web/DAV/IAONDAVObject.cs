using DORLERIA.Collections;
using DORLERIA.FileSystems;
using Communication.Interfaces;

namespace DORLERIA.Web.DAV
{
    /// <summary>
    /// A DAV object tied to a collection, with its projector and its path inside that collection.
    /// </summary>
    public interface IAONDAVObject : IDAVObject
    {
        ICollectionManagerEntry Collection { get; }
        string CollectionURI { get; }
        IFileSystemProjector Projector { get; }
        /// <summary>
        /// True when the object may not be written.
        /// </summary>
        bool IsReadOnly { get; }
        /// <summary>
        /// Settable. Holds the path as separate segments.
        /// </summary>
        string[] RelativePath { get; set; }        
    }
}
