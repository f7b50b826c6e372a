using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web;

using Common;
using Communication.Interfaces;
using Communication.Interfaces.DAV;
using Communication.Server.DAV;
using Communication.Server.DAV.Data;

using DORLERIA.Changes;
using DORLERIA.Collections;
using DORLERIA.Collections.Data;
using DORLERIA.Extensions;
using DORLERIA.Web.DAV.Converters;

namespace DORLERIA.Web.DAV
{
    /// <summary>
    /// The DAV file system of a collection manager (the workspace): every mounted collection
    /// answers below its presentation path, its files and directories as <see cref="AONDAVObject"/>s.
    /// </summary>
    public class DAVWebCMB : IDAVFileSystemBinding2
    {
        /// <summary>
        /// Gets the collection manager whose collections are served.
        /// </summary>
        public ICollectionManager Collections { get; }

        public DAVWebCMB(ICollectionManager collections)
        {
            this.Collections = collections ?? throw new ArgumentNullException(nameof(collections));
        }

        public override string ToString() => GetType().Name;

        #region lookup

        /// <summary>
        /// Gets the stats of the object at the path, and the collection that holds it; null when
        /// there is no such object.
        /// </summary>
        protected virtual Change GetStats(out ICollectionManagerEntry collection, string[] path)
        {
            return this.Collections.GetStats(out collection, path);
        }

        public virtual IDAVObject GetSingle(IEnumerable<string> path)
        {
            var segments = path?.ToArray() ?? new string[0];
            // The root answers with the default document (the active application's main content).
            if (segments.Length == 0 && this.Collections.DefaultDocument != null) segments = this.Collections.DefaultDocument;
            var stats = GetStats(out var collection, segments);

            return CreateObject(segments, stats, collection);
        }

        /// <summary>
        /// Makes the DAV object of the stats found at the path; a missing or deleted object gives
        /// an object that does not exist.
        /// </summary>
        protected virtual AONDAVObject CreateObject(string[] path, Change stats, ICollectionManagerEntry collection)
        {
            var result = new AONDAVObject()
            {
                Path = path,
                Name = path.LastOrDefault() ?? "",
                Collection = collection,
                Stats = stats,
                RelativePath = (collection == null) ? path : path.Skip(collection.PresentationPath.Length).ToArray(),
            };

            if (stats != null && stats.Kind.IsUserVisible())
            {
                result.IsRoot = (path.Length == 0);
                result.IsCollection = (stats.Kind == Template.directory || stats.Kind == Template.root);
                result.IsFile = (stats.Kind == Template.file);
                result.IsReadOnly = (collection == null || !collection.IsWritable);
                result.ChangeTime = stats.ChangeTime ?? default(DateTime);
                result.CreationTime = stats.Incarnation ?? result.ChangeTime;
                result.Author = collection?.UserName;

                if (result.IsFile)
                {
                    var content = stats.Content as IStreamContent;
                    result.FileSize = content?.FileSize;
                    result.ETag = content?.OriginalDigest?.ToBase32();
                    result.ContentType = MimeMapping.GetMimeMapping(result.Name);
                }
            }

            return result;
        }

        /// <summary>
        /// Gets the visible children of a collection object: the entries of its collection's
        /// directory or, above the mounted collections, the next segments of their paths.
        /// </summary>
        protected virtual IEnumerable<Change> GetChildren(AONDAVObject info)
        {
            IEnumerable<Change> result;

            if (info.Collection != null && info.Collection.FS != null)
            {
                result = info.Collection.FS.IO.GetChildren(info.RelativePath).Elements;
            }
            else if (info.Collection != null)
            {
                result = info.Stats?.Elements ?? Enumerable.Empty<Change>();
            }
            else
            {
                result = this.Collections.GetCollections()
                    .Where(c => c.PresentationPath.Length > info.Path.Length && c.PresentationPath.Take(info.Path.Length).SequenceEqual(info.Path))
                    .Select(c => c.PresentationPath[info.Path.Length])
                    .Distinct()
                    .Select(n => ChangeSetFactory.Directory(n))
                    .ToList();
            }

            return result.Where(c => c.Kind.IsUserVisible());
        }

        private ChangeSet GetListing(AONDAVObject info, bool includeself)
        {
            var result = ChangeSetFactory.CreateChangeSet();

            if (includeself)
            {
                var self = (info.Stats ?? ChangeSetFactory.Directory(info.Name)).Clone(0);
                if (info.IsCollection)
                {
                    foreach (var c in GetChildren(info)) self.AddElement(c.Clone(0));
                }
                result.AddElement(self);
            }
            else
            {
                foreach (var c in GetChildren(info)) result.AddElement(c.Clone(0));
            }

            return result;
        }

        private static AONDAVObject Check(IDAVObject info, bool existing = true)
        {
            var result = info as AONDAVObject ?? throw new ArgumentException("E4322-21: DAV object [" + info + "] was not of this file system.");

            if (existing && !result.IsExisting)
            {
                throw new DAVException(404, "E4322-22: object " + result.Path.ToRootedPath().Quote() + " was not found.");
            }

            return result;
        }

        private ICollectionManagerEntry GetWritableCollection(string[] path)
        {
            var collection = this.Collections.OpenCollection(path, true);

            if (collection == null)
            {
                throw new DAVException(409, "E4322-23: no collection holds " + path.ToRootedPath().Quote() + ".");
            }
            if (!collection.IsWritable)
            {
                throw new DAVException(403, "E4322-24: collection " + collection.CollectionURI.Quote() + " was read-only.");
            }

            return collection;
        }

        #endregion

        #region content

        public async Task ReadContent(IDAVObject info, Stream output)
        {
            var o = Check(info);

            using (var input = await this.Collections.OpenFile(o.Path))
            {
                await input.CopyToAsync(output);
            }
        }

        public void GetContent(IDAVObject info, DAVContentFormat format, Stream output)
        {
            var o = Check(info);

            switch (format)
            {
                case DAVDirectoryListingFormat _:
                    new AONDAVDirectoryListingConverter().Convert(o.Path, GetListing(o, false), output);
                    break;

                default:
                    new AONDAVChangeSetConverter(o).WithFormat(format).Convert(GetListing(o, true), output);
                    break;
            }
        }

        public IDAVStreamBinding GetStreamBinding(IDAVObject info, ILockToken acquiredlock)
        {
            var o = Check(info, false);

            if (o.IsCollection)
            {
                throw new DAVException(405, "E4322-25: a collection can not take content.");
            }

            GetWritableCollection(o.Path);
            return new StreamBinding(this, o.Path);
        }

        /// <summary>
        /// Writes a request body as the content of one file (created or replaced).
        /// </summary>
        private class StreamBinding : IDAVStreamBinding
        {
            private readonly DAVWebCMB _owner;
            private readonly string[] _path;

            public StreamBinding(DAVWebCMB owner, string[] path)
            {
                _owner = owner;
                _path = path;
            }

            public void Write(Stream input)
            {
                using (var output = _owner.Collections.OpenFile(_path, new FileOpenParameters() { Mode = FileMode.Create, Access = FileAccess.Write }).Result)
                {
                    input.CopyTo(output);
                }
            }
        }

        #endregion

        #region changes

        public IDAVObject CreateFile(IDAVObject info)
        {
            var o = Check(info, false);

            GetWritableCollection(o.Path);
            using (this.Collections.OpenFile(o.Path, new FileOpenParameters() { Mode = FileMode.Create, Access = FileAccess.Write }).Result)
            {
            }

            return GetSingle(o.Path);
        }

        public void CreateCollection(IDAVObject info)
        {
            var o = Check(info, false);

            if (o.IsExisting)
            {
                throw new DAVException(405, "E4322-26: object " + o.Path.ToRootedPath().Quote() + " exists already.");
            }

            var collection = GetWritableCollection(o.Path);
            collection.FS.IO.CreateDirectory(o.Path.Skip(collection.PresentationPath.Length).ToPath());
        }

        public void Delete(IDAVObject info)
        {
            var o = Check(info);

            if (o.IsReadOnly)
            {
                throw new DAVException(403, "E4322-27: object " + o.Path.ToRootedPath().Quote() + " was read-only.");
            }

            this.Collections.SetDeleted(o.Path);
        }

        public void CopyMove(IDAVObject info, string[] destination, bool ismove)
        {
            var o = Check(info);

            if (ismove && o.IsReadOnly)
            {
                throw new DAVException(403, "E4322-28: object " + o.Path.ToRootedPath().Quote() + " was read-only.");
            }

            GetWritableCollection(destination);
            Copy(o, destination);

            if (ismove)
            {
                this.Collections.SetDeleted(o.Path);
            }
        }

        private void Copy(AONDAVObject source, string[] destination)
        {
            if (source.IsFile)
            {
                using (var input = this.Collections.OpenFile(source.Path).Result)
                using (var output = this.Collections.OpenFile(destination, new FileOpenParameters() { Mode = FileMode.Create, Access = FileAccess.Write }).Result)
                {
                    input.CopyTo(output);
                }
            }
            else
            {
                var target = (AONDAVObject)GetSingle(destination);
                if (!target.IsExisting)
                {
                    CreateCollection(target);
                }

                foreach (var child in GetChildren(source).ToList())
                {
                    Copy((AONDAVObject)GetSingle(source.Path.Concat(new[] { child.Name }).ToArray()), destination.Concat(new[] { child.Name }).ToArray());
                }
            }
        }

        #endregion

        #region properties

        public DAVXmlDocument PropFind(IDAVObject info, DAVPropFindParameters parameters)
        {
            var o = Check(info);
            var listing = ChangeSetFactory.CreateChangeSet();
            var self = (o.Stats ?? ChangeSetFactory.Directory(o.Name)).Clone(0);

            // Depth 0 answers for the object alone; depth 1 and infinity also for its children.
            if (o.IsCollection && (parameters?.Depth ?? 1) != 0)
            {
                foreach (var c in GetChildren(o)) self.AddElement(c.Clone(0));
            }
            listing.AddElement(self);

            return new AONDAVChangeSetConverter4329()
                .WithBaseURI(o.Path)
                .Convert(listing);
        }

        public DAVXmlDocument PropPatch(IDAVObject info, DAVPropPatchParameters parameters)
        {
            var o = Check(info);

            // The properties of a collection's objects follow from its change sets; none is set
            // through DAV.
            throw new DAVException(403, "E4322-29: properties of " + o.Path.ToRootedPath().Quote() + " can not be changed.");
        }

        #endregion

        #region locks

        private LockParameters GetLockParameters(DAVLockSpec spec, TimeSpan? timeout)
        {
            return new LockParameters()
            {
                Exclusive = (spec?.Scope ?? DAVLockScope.Exclusive) == DAVLockScope.Exclusive,
                Owner = spec?.Owner,
                Timeout = timeout,
            };
        }

        private static ILockToken ToToken(DAVLockSpec spec, ILockHandle handle)
        {
            return (handle != null && handle.WasAcquired) ? new DAVLockToken(spec, handle.Token, handle) : null;
        }

        public ILockToken Lock(IDAVObject info, DAVLockSpec spec, TimeSpan? timeout)
        {
            return LockAsync(info, spec, timeout).Result;
        }

        public async Task<ILockToken> LockAsync(IDAVObject info, DAVLockSpec spec, TimeSpan? timeout)
        {
            var o = Check(info, false);
            var waiter = this.Collections.Lock(o.Path, GetLockParameters(spec, timeout));

            try
            {
                return ToToken(spec, await waiter.GetHandle());
            }
            catch (OperationCanceledException)
            {
                // The wait for a lock that another holds timed out: locked already.
                return null;
            }
        }

        public void Unlock(IDAVObject info, string locktoken)
        {
            var o = Check(info, false);

            this.Collections.Unlock(o.Path, locktoken);
        }

        public DAVXmlDocument LockDiscovery(IDAVObject info, ILockToken token)
        {
            var handles = new List<ILockHandle>();

            if (token?.LockHandle is ILockHandle handle)
            {
                handles.Add(handle);
            }

            return AONDAVLockDiscoveryConverter.Convert(handles);
        }

        public bool IsLockAcquired(string token) => this.Collections.IsLockAcquired(token);

        #endregion
    }
}
