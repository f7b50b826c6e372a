using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;

using Common;

using DORLERIA.Changes;
using DORLERIA.Extensions;
using DORLERIA.FileSystems;
using DORLERIA.Interfaces;
using DORLERIA.Streams;
using DORLERIA.Diagnostics;

using Security.Context;

namespace DORLERIA.Publications
{
    /// <summary>
    /// Projects the publication cache as a read-only file system namespace.
    /// </summary>
    /// <remarks>PublicationCacheProjector implements operations for working with file paths, including
    /// reading change sets, opening a file as a stream, and querying file statistics. All path arguments are
    /// specified as strings. Writing is not supported. Thread safety is not guaranteed; external
    /// synchronization may be required if instances are accessed concurrently.</remarks>
    public partial class PublicationCacheProjector: IFileSystemProjector, INamespaceIO
    {
        #region Properties
        public string CollectionName => "publication-cache";
        public IRepositoryLocator DefaultRepository => null;
        public IFileSystemProjector FS => this;
        protected int ID { get; }
        /// <summary>
        /// The user the publications' content is downloaded as: the signed-in user; null asks anonymously.
        /// </summary>
        protected ISecurityContext Security => _security?.Invoke();
        public INamespaceIO IO => this;
        /// <summary>
        /// This identifier is what the projector reports as its URI, although it shows cached
        /// publications.
        /// </summary>
        string IFileSystemProjector.URI => "dorleria:search-results";
        #endregion
        #region Constructors
        public PublicationCacheProjector(Func<ISecurityContext> security = null) : base()
        {
            ID = ObjectIDFactory.Allocate();
            _security = security;
        }
        #endregion
        #region Overrides
        /// <summary>
        /// Returns a string that represents the current object.
        /// </summary>
        /// <returns>A string that represents the current object, including the type name and its unique identifier in parentheses.</returns>
        public override string ToString() => $"{GetType().Name}({ID})";
        #endregion

        #region Private Members
        readonly Func<ISecurityContext> _security;
        /// <summary>
        /// Verbose tracing flag.
        /// </summary>
        public bool Verbose => ClassTrace.IsTraceEnabled(typeof(PublicationCacheProjector));
        /// <summary>
        /// Logs a debug message with associated data if the specified condition is <see langword="true"/>.
        /// </summary>
        /// <remarks>This method only logs when the <paramref name="condition"/> is <see langword="true"/>. It is
        /// intended for conditional debugging and requires the <c>DEBUG</c> conditional compilation symbol to be
        /// defined.</remarks>
        /// <param name="condition">A value indicating whether the log message should be submitted. 
        /// Set to <see langword="true"/> to log the message; otherwise, the method does nothing.</param>
        /// <param name="message">The message format string to log. May contain placeholder tokens for formatting arguments.</param>
        /// <param name="data">An array of objects to format into the message string. 
        /// These objects are substituted into the placeholders in the message format string.</param>
        [System.Diagnostics.Conditional("DEBUG")]
        protected void Trace(bool condition, string message, params object[] data)
        {
            if (condition)
                Log.CreateDebug()
                    .WithHeader($"[{this,-30}] {message}")
                    .WithData(data)
                    .Submit();
        }
        #endregion
        #region INamespaceIO
        public void CreateDirectory(string pathspec)
        {
            throw new NotSupportedException("E4544-05: publication cache does not allow writing.");
        }
        public void Delete(string pathspec)
        {
            throw new NotSupportedException("E4544-05: publication cache does not allow writing.");
        }
        public Change Stats(string pathspec)
        {
            Change result = null;

            try
            {
                // A missing path yields null instead of an exception, so callers can test
                // existence through this method.
                result = Read( new ReadOptions(pathspec) { IncludeSelf = true, MaximumDepth = 0 }).Elements.FirstOrDefault();
            }
            catch (FileNotFoundException)
            {
            }
            return result;
        }
        /// <summary>
        /// Opens the specified file using the given file mode and access mode.
        /// </summary>
        /// <remarks>The returned stream provides access to the file system location associated with the
        /// specified path. The caller is responsible for properly closing and disposing the stream when
        /// finished.</remarks>
        /// <param name="pathspec">The path to the file to open. Cannot be null or empty.</param>
        /// <param name="mode">A value that specifies how the stream should be opened. The default is <see cref="FileMode.OpenOrCreate"/>.</param>
        /// <param name="access">A value that specifies the access mode for the stream. The default is <see cref="FileAccess.ReadWrite"/>.</param>
        /// <returns>A <see cref="Stream"/> instance for reading the file at the specified path.</returns>
        /// <exception cref="FileNotFoundException">Thrown if the path does not denote a file with stream content.</exception>
        public Stream OpenFile(string pathspec, FileMode mode = FileMode.OpenOrCreate, FileAccess access = FileAccess.ReadWrite)
        {
            Stream result;
            var cset = Read(new ReadOptions(pathspec) { IncludeSelf = true, MaximumDepth = 0 });
            var source = cset.BindingSource as IRepositoryBindingSource;
            var change = cset.Elements.FirstOrDefault();

            // Only file changes with stream content can be opened; directories and files without
            // stream content are reported as not found.
            if (change != null && change.Kind == Template.file && change.Content is IStreamContent content)
                result = DORLERIAStreamFactory.OpenFile(change, source, Security);
            else
                throw new FileNotFoundException($"E4436-03: file {pathspec.Quote()} was not found.");

            return result;
        }
        #endregion

        #region Write
        public ChangeSet Write(ChangeSet cset, WriteOptions options = null)
        {
            throw new NotSupportedException($"E4543-15: writing search-results is not supported.");
        }
        #endregion
        #region Read
        public ChangeSet Read(ReadOptions query = null)
        {
            query = query ?? new ReadOptions();

            // A missing depth means unlimited; each level of included self spends one unit before
            // children are added.
            int depth = query.MaximumDepth ?? int.MaxValue;
            ChangeSet cset = ChangeSetFactory.CreateChangeSet();
            IChangeContainer result = cset;
            var path = query.Path;

            if (!path.Any())
            {
                if (query.IncludeSelf)
                {
                    var c = ChangeSetFactory.Directory("~");

                    result.WithElement(c);
                    result = c;
                    // Including the root uses one level, so a depth of 0 with IncludeSelf returns
                    // just the "~" folder.
                    --depth;
                }

                // A negative remaining depth means no children are wanted.
                if (0 <= depth)
                {
                    // Every cached entry becomes a top-level folder; the entry's manifest is
                    // loaded for each one while depth allows children.
                    result.WithElements(PublicationCache.GetEntries().SelectMany(p => ConvertToChange(p, true, depth)));
                }
            }
            else
            {
                // The first path segment is the Base32 content key of one publication.
                var contentkey=Base32Encoding.GetBytes( path.First());
                var entry = PublicationCache.Lookup(contentkey);

                if (entry != null)
                {
                    path = path.Skip(1).ToArray();
                    // The entry becomes the binding source so OpenFile can resolve stream content
                    // through its repositories.
                    cset.BindingSource = entry;
                    result.WithElements(ConvertToChange(entry, query.IncludeSelf, depth, path));
                }
                else throw new FileNotFoundException($"E4543-16: publication-entry {contentkey.ToBase32()} was not found.");
            }
            return cset;
        }
        IEnumerable<Change> ConvertToChange(PublicationEntry pentry, bool includeself, int depth, IEnumerable<string> relpath=null)
        {
            // The "$" folder is only a temporary container; just its elements are returned.
            var derived = ChangeSetFactory.Directory("$");
            IChangeContainer result = derived;

            if (relpath == null || !relpath.Any())
            {
                if (includeself)
                {
                    var ptime = pentry.Header.PublicationTime;
                    var dname = pentry.ContentKey.ToBase32();
                    // The folder takes its time from the newest record's header.
                    var c = ChangeSetFactory.Directory(dname).WithChangeTime(ptime);

                    result.AddElement(c);
                    result = c;
                    --depth;
                }

                if (0 <= depth)
                {
                    // This blocks on the content's change set task until the manifest has been
                    // read and deserialized.
                    var manifest = pentry.Content.GetChangeSet(Security).Result;

                    result.WithElements(manifest.CloneElements(depth));
                }
            }
            else
            {
                var manifest = pentry.Content.GetChangeSet(Security).Result;
                var change = manifest.ExtractChange(relpath);

                if (change != null)
                {
                    if (includeself)
                    {
                        // The depth is passed unchanged here, unlike the path-less branch where
                        // including self uses one level.
                        result.AddElement(change.Clone(depth));
                    }
                    else
                    {
                        result.WithElements(change.CloneElements(depth));
                    }
                }
                else throw new FileNotFoundException($"E4544-05: publication content {relpath.ToPath().Quote()} not found.");
            }

            return derived.Elements;
        }
        #endregion
    }
}
