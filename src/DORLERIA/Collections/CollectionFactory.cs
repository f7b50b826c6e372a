using System;
using System.IO;
using System.Linq;
using System.Reflection;
using DORLERIA.Collections.Abstract;
using DORLERIA.Collections.Data;
using DORLERIA.Collections.Entries;
using DORLERIA.Configuration;
using DORLERIA.FileSystems;
using Common;

namespace DORLERIA.Collections
{
    /// <summary>
    /// Maps a collection URI to the entry that mounts it, and a stored collection to its file
    /// system: <c>quasadex:collection:</c>, <c>quasadex:workspace:</c> and <c>quasadex:conversation:</c> are stored in a
    /// repository (<see cref="DefaultCollectionEntry"/>, projected by a
    /// <see cref="DORLERIA4260FileSystem"/>); <c>file:</c> is a local directory, zip file or single
    /// file; <c>res4476:&lt;assembly&gt;:&lt;resource&gt;</c> is a zip embedded in an assembly;
    /// <c>resource:</c> is the resources of the host assembly; <c>dorleria:builtin:publication-cache</c>
    /// is the built-in cache of found publications.
    /// </summary>
    internal class CollectionFactory
    {
        #region Public surface

        /// <summary>Constructs a factory for the given workspace.</summary>
        public CollectionFactory(ICollectionFactoryParameters parameters)
        {
            this.Parameters = parameters ?? throw new ArgumentNullException(nameof(parameters));
        }

        /// <summary>The workspace the factory creates entries for.</summary>
        public ICollectionFactoryParameters Parameters { get; }

        /// <summary>Creates the (not yet mounted) entry of a normalised collection URI.</summary>
        public CollectionEntry CreateCollectionEntry(ICollectionPresenter parent, Uri uri)
        {
            if (uri == null) throw new ArgumentNullException(nameof(uri));
            switch (uri.Scheme)
            {
                case "quasadex":
                    if (IsStoredCollection(uri)) return new DefaultCollectionEntry(parent, uri.ToString());
                    break;

                case "file":
                    return CreateLocalEntry(parent, uri);

                case "res4476":
                    return CreateEmbeddedZipEntry(parent, uri);

                case "resource":
                    return new ResourceAssemblyCollectionEntry(parent, uri.ToString());

                case "dorleria":
                    if (uri.OriginalString.Equals(PublicationCacheURI, StringComparison.OrdinalIgnoreCase))
                        return new PublicationCacheCollectionEntry(parent, uri.ToString());
                    break;
            }
            throw new NotSupportedException($"E4339-31: collection URI {uri.OriginalString.Quote()} is not supported.");
        }

        /// <summary>Creates the file system of a collection stored in a repository.</summary>
        public IFileSystemProjector CreateFileSystem(CollectionEntry entry)
        {
            if (entry == null) throw new ArgumentNullException(nameof(entry));
            if (entry.URI.Scheme != "quasadex" || !IsStoredCollection(entry.URI))
                throw new NotSupportedException($"E4339-32: collection {entry.CollectionURI.Quote()} has no stored file system.");
            var repository = Parameters.DefaultRepository;
            var security = entry.Security ?? Parameters.DefaultSecurity;
            // The database is the mount's connection string (or the workspace's), else the
            // collection's container file under the workspace's container location.
            var container = entry.Parameters.ContainerFile
                ?? DORLERIAConfiguration.GetDefaultContainerFile(entry.CollectionURI, security?.UserName);
            var fs = new DORLERIA4260FileSystem(security, Parameters, entry.UseAggregation)
            {
                ConnectionString = entry.Parameters.ConnectionString ?? (Parameters as DORLERIAWorkspace)?.DefaultConnectionString
            };
            entry.CachingStatus = new CollectionCachingStatus { ConnectionString = fs.ConnectionString, ContainerFile = container };
            fs.Mount(entry.CollectionURI, repository?.Location, container);
            return fs;
        }

        #endregion

        #region Logic

        /// <summary>The URI of the built-in publication cache.</summary>
        internal const string PublicationCacheURI = "dorleria:builtin:publication-cache";

        /// <summary>True for <c>quasadex:collection:...</c>, <c>quasadex:workspace:...</c> and
        /// <c>quasadex:conversation:...</c> (a conversation's URI, <c>PublicationOperations.BuildConversationURI</c>).</summary>
        static bool IsStoredCollection(Uri uri)
        {
            var rest = uri.OriginalString.Substring(uri.Scheme.Length + 1);
            return rest.StartsWith("collection:", StringComparison.OrdinalIgnoreCase)
                || rest.StartsWith("workspace:", StringComparison.OrdinalIgnoreCase)
                || rest.StartsWith("conversation:", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>A local directory, a zip file, or a single file.</summary>
        static CollectionEntry CreateLocalEntry(ICollectionPresenter parent, Uri uri)
        {
            var localpath = uri.LocalPath;
            if (Directory.Exists(localpath)) return new LocalCollectionEntry(parent, uri, localpath);
            if (!File.Exists(localpath))
                throw new FileNotFoundException($"E4339-33: collection path {localpath.Quote()} does not exist.", localpath);
            if (string.Equals(Path.GetExtension(localpath), ".zip", StringComparison.OrdinalIgnoreCase))
                return new ZipFileCollectionEntry(parent, uri, localpath);
            return new SingleFileCollectionEntry(parent, uri, localpath);
        }

        /// <summary><c>res4476:&lt;assembly&gt;:&lt;resource&gt;</c>: a zip embedded in an assembly.</summary>
        static CollectionEntry CreateEmbeddedZipEntry(ICollectionPresenter parent, Uri uri)
        {
            var parts = uri.OriginalString.Substring(uri.Scheme.Length + 1).Split(new[] { ':' }, 2);
            if (parts.Length != 2 || parts[0].Length == 0 || parts[1].Length == 0)
                throw new ArgumentException($"E4339-34: resource URI {uri.OriginalString.Quote()} is not <scheme>:<assembly>:<resource>.");
            var assembly = FindAssembly(parts[0]);
            var name = assembly.GetManifestResourceNames()
                .FirstOrDefault(n => n == parts[1] || n.EndsWith("." + parts[1], StringComparison.Ordinal));
            var content = name == null ? null : assembly.GetManifestResourceStream(name);
            if (content == null)
                throw new FileNotFoundException($"E4339-35: resource {parts[1].Quote()} not found in assembly {parts[0].Quote()}.", parts[1]);
            return new ZipFileCollectionEntry(parent, uri, null, content);
        }

        /// <summary>A loaded assembly of the given simple name, else the assembly loaded by that name.</summary>
        static Assembly FindAssembly(string name)
        {
            return AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(a => string.Equals(a.GetName().Name, name, StringComparison.OrdinalIgnoreCase))
                ?? Assembly.Load(name);
        }

        #endregion
    }
}
