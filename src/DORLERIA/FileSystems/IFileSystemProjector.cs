using System.IO;
using DORLERIA.Changes;

namespace DORLERIA.FileSystems
{
    /// <summary>Projects a collection's tree as files: the store behind a mounted collection.</summary>
    public interface IFileSystemProjector
    {
        /// <summary>The name of the projected collection, for messages.</summary>
        string CollectionName { get; }
        /// <summary>The repository new content is written to, if any.</summary>
        IRepositoryLocator DefaultRepository { get; }
        /// <summary>The versioned tree behind the files.</summary>
        INamespaceIO IO { get; }
        /// <summary>The URI of the projected collection.</summary>
        string URI { get; }
        /// <summary>Opens a file.</summary>
        Stream OpenFile(string pathspec, FileMode mode = FileMode.OpenOrCreate, FileAccess access = FileAccess.ReadWrite);
        /// <summary>Creates a directory.</summary>
        void CreateDirectory(string pathspec);
        /// <summary>Deletes a file or directory.</summary>
        void Delete(string pathspec);
        /// <summary>Gets the node of a path.</summary>
        Change Stats(string pathspec);
    }
}
