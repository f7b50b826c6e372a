/*
 * Read-only collection entry over a zip archive, read from a supplied stream or else from the
 * local path. The base class asks ValidateProjector for a projector; this one builds it over a
 * lazily created ZipFileNamespace, so the archive source is chosen only on first use. The nested
 * projector forwards directory and stats calls to that namespace and opens files from their zip
 * content.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DORLERIA.Changes;
using DORLERIA.Collections.Abstract;
using DORLERIA.Extensions;
using DORLERIA.FileSystems;
using DORLERIA.Namespaces;
using Common;
using Common.Stateful;
using Security.Context;

namespace DORLERIA.Collections.Entries {
    internal class ZipFileCollectionEntry : LocalCollectionProjectorEntry {
        private readonly Lazy<ZipFileNamespace> _zipns;
        private readonly System.IO.Stream _zipcontent;

        public override bool IsWritable => false;

        /// <summary>
        /// When content is given, it takes precedence over localpath.
        /// </summary>
        public ZipFileCollectionEntry(ICollectionPresenter parent, Uri uri, string localpath, System.IO.Stream content = null) : base(parent, uri, localpath) {
            _zipns = new Lazy<ZipFileNamespace>(ValidateNamespace);
            _zipcontent = content;
        }

        private ZipFileNamespace ValidateNamespace() {
            var result = new ZipFileNamespace();
            if (_zipcontent != null) result.Source = _zipcontent;
            else result.Source = this.LocalPath;
            return result;
        }

        /// <summary>
        /// Each call builds a new projector, but all of them share the one lazily created
        /// namespace.
        /// </summary>
        protected override IFileSystemProjector ValidateProjector() {
            return new ZipFileSystemProjector(_zipns.Value);
        }

        private class ZipFileSystemProjector : IFileSystemProjector {
            private readonly ZipFileNamespace _zipns;

            public string CollectionName => throw new NotImplementedException();

            public IRepositoryLocator DefaultRepository => null;

            public INamespaceIO IO => _zipns;

            public string WorkspaceURI => this.URI;

            public string URI { get; }

            public ZipFileSystemProjector(ZipFileNamespace zipns) {
                _zipns = zipns;
            }

            public void Dispose() {
            }

            public void CreateDirectory(string pathspec) => IO.CreateDirectory(pathspec);

            public IEnumerable<string> GetFiles(string pathspec) => IO.GetFiles(pathspec);

            public void Delete(string pathspec) {
                throw new NotImplementedException();
            }

            /// <summary>
            /// Looks up stats first. Zip entries return their own stream; other content types raise
            /// NotSupportedException, and missing content raises ArgumentException. The mode and
            /// access arguments do not change the result.
            /// </summary>
            public Stream OpenFile(string pathspec, FileMode mode = FileMode.OpenOrCreate, FileAccess access = FileAccess.ReadWrite) {
                var s = Stats(pathspec);
                Stream result;
                if (s.Content is ZipFileContent zc) result = zc.GetContent();
                else if (s.Content != null) throw new NotSupportedException($"E4476-12: content [{s.Content?.ToString()}] was not supported.");
                else throw new ArgumentException($"E4476-13: content unavailable.");
                return result;
            }

            public Change Stats(string pathspec) => IO.GetStats(pathspec);
        }
    }

}
