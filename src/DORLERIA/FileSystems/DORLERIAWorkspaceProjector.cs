/*
 * Exposes the workspace collection manager as a file system projector. Each path operation parses
 * the path, asks the workspace which collection entry owns it, and removes that entry's
 * presentation-path prefix. The rest of the path goes to the entry's own file system: for "a/b/c"
 * with a one-element prefix, "b/c" is forwarded. Stats and IO go to the workspace directly.
 */
using System;
using System.Linq;
using DORLERIA.Diagnostics;
using DORLERIA.Collections;
using DORLERIA.Extensions;
using Common;

namespace DORLERIA.FileSystems
{
    public partial class DORLERIAWorkspaceProjector : IFileSystemProjector
    {
        public string CollectionName
        {
            get => "R4462-05:TODO:CollectionName";
        }

        public IRepositoryLocator DefaultRepository
        {
            get => Workspace.DefaultRepository;
        }
        protected int ID { get; }
        public INamespaceIO IO
        {
            get => Workspace;
        }
        public ICollectionManager Workspace { get; }
        public string URI
        {
            get => "dorleria:workspace";
        }

        public DORLERIAWorkspaceProjector(ICollectionManager workspace)
        {
            ID = ObjectIDFactory.Allocate();
            Workspace = workspace;
        }

        public override string ToString() => $"{GetType().Name}({ID})";

        public void Dispose()
        {
        }

        public void CreateDirectory(string pathspec)
        {
            var elementlist = Common.PathBuilder.Parse(pathspec);
            var p = Workspace.GetStats(out ICollectionManagerEntry ce, elementlist);
            // A path outside every collection is rejected, not created.
            if (ce == null)
            {
                throw new NotSupportedException("E4377-14: the specified path is not associated with a collection.");
            }
            // The path is made relative to the collection by skipping as many elements as the
            // presentation path has.
            ce.FS.CreateDirectory(elementlist.Skip(ce.PresentationPath.Length).ToPath());
        }

        public void Delete(string pathspec)
        {
            var elementlist = Common.PathBuilder.Parse(pathspec).ToArray();
            var p = Workspace.GetStats(out ICollectionManagerEntry ce, elementlist);
            // A path with no stats, or one that isn't user-visible, is ignored without error.
            if (p?.IsUserVisible() ?? false)
            {
                ce.FS.Delete(elementlist.Skip(ce.PresentationPath.Length).ToPath());
            }
        }

        public System.IO.Stream OpenFile(string pathspec, System.IO.FileMode mode = System.IO.FileMode.OpenOrCreate, System.IO.FileAccess access = System.IO.FileAccess.ReadWrite)
        {
            var elementlist = Common.PathBuilder.Parse(pathspec);
            var stat = Workspace.GetStats(out ICollectionManagerEntry ce, elementlist);
            // Missing collection and missing file system are told apart by separate messages. Mode
            // and access are passed through unchanged.
            if (ce != null)
            {
                var fsp = ce.FS;
                if (fsp != null)
                {
                    var filepathspec = elementlist.Skip(ce.PresentationPath.Length).ToPath();
                    return fsp.OpenFile(filepathspec, mode, access);
                }
                else
                {
                    throw new NotSupportedException("E4377-17: file-system unavailable.");
                }
            }
            else
            {
                throw new NotSupportedException("E4377-18: collection unavailable.");
            }
        }

        public Changes.Change Stats(string pathspec) => IO.GetStats(pathspec);
    }
}
