/*
 * Projects a directory on local disk as a namespace of collections. The LocalFileSystemNamespace
 * is opened on that directory only on the first use of IO. Constructing the projector therefore
 * reads at most the current directory, which is the default root. Listing, stats and directory
 * creation go through the namespace. A delete is written to the namespace as a change set with a
 * single delete element. OpenFile checks existence through the namespace stats, but opens the
 * bytes directly with System.IO under the root path.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Common;
using DORLERIA.Extensions;
using DORLERIA.Local;
using DORLERIA.Changes;
using Directory = System.IO.Directory;

namespace DORLERIA.FileSystems
{
    public partial class LocalFileSystemProjector : IFileSystemProjector
    {
        private readonly Lazy<LocalFileSystemNamespace> _io;
        private readonly string _localpath;

        public IRepositoryLocator DefaultRepository { get => null; }

        public INamespaceIO IO => _io.Value;

        public string CollectionName { get; set; }

        public string URI { get; }

        /// <summary>
        /// Creates a new LocalFileSystemProjector.
        /// </summary>
        /// <param name="localpath">The local disk file path that will be viewed as collections/repositories.
        /// If null, the current working directory will be used.</param>
        public LocalFileSystemProjector(string localpath = null)
        {
            _localpath = localpath ?? Directory.GetCurrentDirectory();
            _io = new Lazy<LocalFileSystemNamespace>(ValidateIO);
            // RelativeOrAbsolute lets a relative root path produce a relative URI instead of
            // throwing.
            URI = new Uri(_localpath, UriKind.RelativeOrAbsolute).ToString();
        }

        private LocalFileSystemNamespace ValidateIO()
        {
            var result = new LocalFileSystemNamespace();
            // The value returned through the out parameter is discarded.
            result.Open(_localpath, out var _);
            return result;
        }

        public void Dispose()
        {
        }

        public IEnumerable<string> GetFiles(string pathspec)
        {
            var path = PathBuilder.Parse(pathspec).ToArray();
            var dirl = IO.Read(new DORLERIA.Interfaces.ReadOptions(pathspec));
            // Only file-kind entries are listed, so subdirectories are left out.
            var infol = dirl.Elements.Where(e => e.Kind == Template.file);
            // Each name is appended to the parsed request path: listing "docs" with entry "a.txt"
            // yields the path "docs/a.txt" built by ToPath.
            var result = infol.Select(e => path.Concat(new[] { e.Name }).ToPath()).ToList();
            return result;
        }

        public Change Stats(string pathspec) => IO.GetStats(pathspec);

        public void CreateDirectory(string pathspec) => IO.CreateDirectory(pathspec);

        /// <summary>
        /// Deletes through the namespace, which removes the file or directory from the disk.
        /// </summary>
        public void Delete(string pathspec)
        {
            IO.Write(ChangeSetFactory.CreateChangeSet().WithElement(ChangeSetFactory.Delete(pathspec)));
        }

        public System.IO.Stream OpenFile(string pathspec, System.IO.FileMode mode = System.IO.FileMode.OpenOrCreate, System.IO.FileAccess access = System.IO.FileAccess.ReadWrite)
        {
            // A relative pathspec is resolved under the projector's root directory.
            var localpathspec = System.IO.Path.Combine(_localpath, pathspec);
            var stats = Stats(pathspec);
            if (stats != null && stats.Kind.IsUserVisible())
            {
                // An existing, user-visible entry makes CreateNew fail before the disk is touched.
                if (mode == System.IO.FileMode.CreateNew)
                {
                    throw new ApplicationException("E4514-17: file exists.");
                }
                else if (stats.Content is DORLERIA.Streams.IDynamicStreamContent dsc)
                {
                    return System.IO.File.Open(localpathspec, mode, access);
                }
                else
                {
                    throw new System.IO.FileNotFoundException("E4424-26: file content unavailable.");
                }
            }
            else if (ShouldCreateFile(mode))
            {
                return System.IO.File.Open(localpathspec, mode, access);
            }
            else
            {
                throw new System.IO.FileNotFoundException("E4424-25: file not found.");
            }
        }

        /// <summary>
        /// These are the FileMode values under which File.Open creates a missing file. Append is
        /// among them.
        /// </summary>
        private bool ShouldCreateFile(System.IO.FileMode mode)
        {
            switch (mode)
            {
                case System.IO.FileMode.Create:
                case System.IO.FileMode.CreateNew:
                case System.IO.FileMode.OpenOrCreate:
                case System.IO.FileMode.Append:
                    return true;
            }
            return false;
        }

        public DORLERIA.Replication.Data.CollectionReplicationStatus GetReplicationStatus()
        {
            // Replication status isn't available for a local directory, and the call always
            // throws.
            throw new NotSupportedException();
        }
    }
}
