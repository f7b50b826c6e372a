/*
 * Maps a local directory tree onto the namespace interfaces. Open must run first: it finds the
 * deepest existing directory of a path, makes it the base and returns the missing trailing names;
 * BasePath, URI and GetLocalPath throw until then. Read turns a base-relative path into a change
 * set through LocalFileSystemReader. Write hands a change set to a LocalFileSystemWriteContext,
 * which applies it on disk and fetches file content through GetContent, where ContentResolution
 * handlers get the first chance to supply the stream.
 */
using DORLERIA.Changes;
using DORLERIA.Content;
using DORLERIA.Extensions;
using DORLERIA.FileSystems;
using DORLERIA.Interfaces;
using DORLERIA.Namespaces;
using Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;


namespace DORLERIA.Local
{
    [ObjectFactory(1)]
    public class LocalFileSystemNamespace : INamespace, INamespaceIO, INamespaceWithURI, INamespaceWithLabel, INamespaceWithRepository,
        ILocalFileSystemNamespace, ILocalFileInformationSource, ILocalFileSystemModifyAccess, ILocalFileSystemVolumeManager
    {
        private LocalFileInformation _localinfo;


        /// <summary>
        /// Handlers may set the event argument's stream to supply content; if none does, GetContent
        /// falls back to the content's own GetContent.
        /// </summary>
        public event ContentResolutionEventHandler ContentResolution;


        public string BasePath
        {
            get
            {
                if (_localinfo == null)
                    throw new InvalidOperationException("E3127-01: local namespace was not opened.");
                else return _localinfo.LocalPath;
            }
        }

        public object Repository => null;

        public string Label { get; private set; }

        public LocalFileInformation LocalInfo => _localinfo;


        public LocalFileSystemNamespace()
        {
        }

        protected virtual bool Verbose => ClassTrace.IsTraceEnabled(typeof(LocalFileSystemNamespace));

        [System.Diagnostics.Conditional("DEBUG")]
        protected void Trace(string message)
        {
            if (Verbose)
                Common.Log.CreateDebug().WithHeader("[{0,-30}] {1}", this, message).Submit();
        }


        public override string ToString()
        {
            return this.GetType().Name + "(" + "file://" + BasePath + ")";
        }


        public INamespace Open(string path, out string[] remainder)
        {
            LocalFileInformation newinfo;
            string target, current;

            List<string> remaking = new List<string>();

            // strip down the provided path to the name of the beginning of the namespace
            current = Path.GetFullPath(path);
            // If no ancestor exists, GetDirectoryName eventually returns null and
            // Directory.Exists(null) is false, so the loop ends by throwing FileNotFoundException.
            while (!Directory.Exists(current))
            {
                if (current == null)
                    throw new System.IO.FileNotFoundException("E2145-09: local path " + path.Quote() + " does not exist, unable to open namespace.");
                // Inserting at index 0 keeps the segments in path order: for C:\data\a\b where
                // only C:\data exists, the loop strips b and then a, and the remainder is [a, b].
                remaking.Insert(0, Path.GetFileName(current));
                current = Path.GetDirectoryName(current);
            }

            // create LFI (provides this object with the appropriate physical anchor)
            newinfo = new LocalFileInformation(current);
            if (!newinfo.Exists)
            {
                throw new System.IO.FileNotFoundException("E2145-09: local path " + path.Quote() + " does not exist, unable to open namespace.");
            }

            target = Path.GetFileName(path);

            // return the stripped end
            remainder = remaking.ToArray();


            // The new base replaces any earlier one, and Open returns this same object rather than
            // a new namespace.
            _localinfo = newinfo;

            return this;
        }


        public ChangeSet Write(ChangeSet cset, WriteOptions options = null)
        {
            ITransferContext tc;
            LocalFileSystemWriteContext wc;

            // A TransferContext that is not an ITransferContext becomes null, so the write then
            // runs without progress reports.
            tc = options?.TransferContext as ITransferContext;

            using (wc = new LocalFileSystemWriteContext(this, cset, tc))
            {
                wc.Execute();
            }

            return cset;
        }


        public ChangeSet Read(ReadOptions query = null)
        {
            query = query ?? new ReadOptions();

            ChangeSet cset;
            IChangeContainer parent;
            String localpath = GetLocalPath(query.Path);

            cset = ChangeSetFactory.CreateChangeSet();
            parent = cset;

            // The requested depth is raised by one because LoadLocalDirectory uses up one level
            // per directory, and the MaxValue check keeps the increment from overflowing.
            // MaximumDepth 0 gives maxdepth 1, which lists the entries directly under the path but
            // nothing inside subdirectories; MaximumDepth 1 also lists one level inside each
            // subdirectory; null leaves the depth unbounded.
            int maxdepth = Int32.MaxValue;
            if (query.MaximumDepth != null)
            {
                maxdepth = query.MaximumDepth.Value;
                if (maxdepth < Int32.MaxValue) maxdepth++;
            }


            // With IncludeSelf the path itself becomes the top element and the listing is attached
            // beneath it; the decrement offsets that extra level. For a file path only the file
            // element results, and for a missing path LoadLocalSelf returns null and the recursion
            // finds nothing.
            if (query.IncludeSelf)
            {
                parent = LocalFileSystemReader.LoadLocalSelf(parent, localpath);
                maxdepth--;
            }
            // Without IncludeSelf, a file path or a missing path adds nothing, so the change set
            // stays empty.
            LocalFileSystemReader.LoadLocalRecurse(parent, localpath, maxdepth);

            return cset;
        }

        // INamespaceWithURI

        public string URI
        {
            get
            {
                if (_localinfo == null)
                    throw new InvalidOperationException("local namespace object has not been opened.");
                else return _localinfo.GetURI().ToString();
            }
        }


        /// <summary>
        /// Builds the disk path for base-relative segments, where a null sequence means the base
        /// itself. The result must stay inside the base, so segments such as .. that climb out of
        /// it raise ArgumentException.
        /// </summary>
        public string GetLocalPath(IEnumerable<string> rn)
        {
            rn = rn ?? new string[0];
            string basepath = this.BasePath;
            string localpath = Path.Combine(basepath, rn.ToSeparatorList("/"));
            if (!IsWithinBase(basepath, localpath))
            {
                throw new ArgumentException("The specified path " + localpath.Quote() + " is outside of the namespace.");
            }
            return localpath;
        }

        /// <summary>
        /// Compares normalized absolute paths case-insensitively after trimming trailing
        /// separators. Appending a separator to the base keeps sibling prefixes from passing: with
        /// base C:\data, both C:\data and C:\data\x pass, while C:\database and C:\data\..\other
        /// (normalized to C:\other) fail. Empty inputs count as the current directory.
        /// </summary>
        private static bool IsWithinBase(string basepath, string localpath)
        {
            char[] separators = new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
            string fullbase = Path.GetFullPath(String.IsNullOrEmpty(basepath) ? "." : basepath).TrimEnd(separators);
            string fullpath = Path.GetFullPath(String.IsNullOrEmpty(localpath) ? "." : localpath).TrimEnd(separators);
            return String.Equals(fullpath, fullbase, StringComparison.OrdinalIgnoreCase)
                || fullpath.StartsWith(fullbase + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        public Stream GetContent(IStreamContent content, object repository)
        {
            ContentResolutionEventArgs e = new ContentResolutionEventArgs(content);
            e.Repository = repository;

            // Handlers run first and may supply the stream. The content's own GetContent is used
            // only when none did, and a null from both is an error; the caller owns the returned
            // stream.
            ContentResolution?.Invoke(this, e);

            if (e.S == null) e.S = content.GetContent();
            if (e.S == null)
                throw new InvalidOperationException("E2123-04: unable to access content [" + content + "].");
            else
                return e.S;
        }





        public Stream OpenModifyStream(string path)
        {
            Stream s;
            string localpath;

            Uri u;
            if (!(Uri.TryCreate(path, UriKind.Absolute, out u) && (u.Scheme == "file")))
            {
                throw new ArgumentException("The specified path " + path.Quote() + " is malformed.");
            }

            localpath = u.LocalPath;
            localpath = localpath.TrimEnd(new[] { '/', '\\' });

            s = System.IO.File.Open(localpath, System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.ReadWrite);

            return s;
        }


        public LocalVolumeInformation GetVolumeInformation(string path)
        {
            LocalFileInformation lfi = new LocalFileInformation(path);
            return lfi.GetVolumeInformation();
        }
    }
}
