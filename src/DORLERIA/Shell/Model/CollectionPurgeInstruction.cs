/*
 * Reports how the streams behind one collection are spread across its namespace, its replication
 * records, its master repository and the local stream cache, and can remove some of them. Parse
 * turns the tokens into a path and two switches. ExecuteAsync opens the collection, builds a
 * StreamInfos table keyed by stream key and prints per-class counts and byte totals, then purges
 * the local cache, unretains repository streams, or both. Each source sets one flag on a shared
 * StreamInfo per key, and the StreamClass categories are computed from those flags, so removal
 * decisions rely on every source having been read first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using DORLERIA.Changes;
using DORLERIA.Collections;
using DORLERIA.Database;
using DORLERIA.Publications;
using DORLERIA.Publications.Data;
using DORLERIA.Replication;
using DORLERIA.Replication.Data;
using DORLERIA.Repositories;
using DORLERIA.Repositories.Data;
using DORLERIA.Shell.Abstract;
using DORLERIA.Shell.Attributes;
using DORLERIA.Streams;
using DORLERIA.Streams.Abstract;
using DORLERIA.Streams.Data;
using DORLERIA.Streams.IO.Contexts;

using Common;
using Common.Data;

using Security.Context;


namespace DORLERIA.Shell.Model
{
    [CommandName("collection-purge", "purge")]
    public class CollectionPurgeInstruction : InstructionModelAsync
    {
        /// <summary>
        /// The path of a file or folder in the collection.
        /// </summary>
        public PathSpecModel Path { get; set; }

        /// <summary>
        /// Set by "-local", "--local-cache" or "-all"; ExecuteAsync then deletes from the local
        /// stream cache every collected stream whose InCache is true.
        /// </summary>
        public bool ShouldPurgeLocalCache { get; set; }

        /// <summary>
        /// Set by "-u", "--unretain" or "-all"; ExecuteAsync then asks the master repository to
        /// unretain the streams in the Unretainable class.
        /// </summary>
        public bool ShouldUnretain { get; set; }


        /// <summary>
        /// Each token starting with "-" must be one of the listed options, otherwise
        /// ArgumentException is thrown; the first other token becomes Path and a second one throws.
        /// Options and path may come in any order, e.g. "-u sub -local" yields Path "sub" with both
        /// switches set.
        /// </summary>
        public static CollectionPurgeInstruction Parse(IEnumerable<string> tokens)
        {
            // Only one state exists and it never changes, so every token goes through the
            // option/path branch.
            int state = 1;
            const int STATE_FIELD = 1;

            var m = new CollectionPurgeInstruction();
            foreach (var token in tokens)
            {
                if (STATE_FIELD == state) // command-line arguments
                {
                    if (token.StartsWith("-"))
                    {
                        switch (token)
                        {
                            case "-all":
                                m.ShouldPurgeLocalCache = true;
                                m.ShouldUnretain = true;
                                break;

                            case "-u":
                            case "--unretain":
                                m.ShouldUnretain = true;
                                break;

                            case "-local":
                            case "--local-cache":
                                m.ShouldPurgeLocalCache = true;
                                break;

                            default:
                                throw new ArgumentException("E5054-05: option " + token.Quote() + " unsupported.");
                        }
                    }
                    else if (null == m.Path)
                    {
                        m.Path = new PathSpecModel(token);
                    }
                    else
                    {
                        throw new ArgumentException("E4948-05: path was already specified.");
                    }
                }
            }

            return m;
        }


        #region InstructionModel : Abstract Implementation
        /// <summary>
        /// The table is printed before any change, the cache purge runs before unretaining, and
        /// both steps use the same snapshot collected at the start, so keys deleted from the cache
        /// are still passed to unretain if they match.
        /// </summary>
        public override async Task ExecuteAsync(IInstructionContext ic)
        {
            bool modified = false;

            // With no path token the command works on "@".
            if (null == Path) Path = new PathSpecModel("@");

            var entry = ic.Collections.OpenCollection(Path.Segments, true);
            // A null from OpenCollection is reported as an ArgumentException.
            if (null == entry) throw new ArgumentException("E5055-01: collection not found.");

            var sinfos = CollectStreamInfos(entry);
            PrintStreamInfos(ic, sinfos);

            if (ShouldPurgeLocalCache)
            {
                PurgeLocalCache(ic, sinfos);
                modified = true;
            }
            if (ShouldUnretain)
            {
                await UnRetain(ic, sinfos);
                modified = true;
            }
            // The table is rebuilt from all sources instead of being patched, so the second
            // printout shows what the stores report after the changes; it is skipped when neither
            // switch was given.
            if (modified) PrintStreamInfos(ic, CollectStreamInfos(entry));
        }

        /// <summary>
        /// Prints one row per StreamClass value in declared order, with the number of matching
        /// streams and their summed Length. Classes overlap, so one stream can count in several
        /// rows: a stream found only in the repository, length 100, adds 1 and 100 to each of
        /// Unused, Repository and Unretainable.
        /// </summary>
        private void PrintStreamInfos(IInstructionContext ic, StreamInfos sinfos)
        {
            foreach (StreamClass sclass in Enum.GetValues(typeof(StreamClass)))
            {
                var matching = sinfos.Values.Where(s => s.MatchClass(sclass));
                ic.Print("D5054-14: " + string.Format("{0,-16} {1,10} {2,10}", sclass, matching.Count(), matching.Sum(e => e.Length)));
            }
        }

        /// <summary>
        /// Reads the namespace change set (flag 2) and the replication records (flag 1) inside a
        /// read context bound to the master repository, then the repository's retention listing
        /// (flag 0), and last queries the local cache for each key already gathered.
        /// </summary>
        private StreamInfos CollectStreamInfos(ICollectionManagerEntry entry)
        {
            var sinfos = new StreamInfos(entry);

            using (var cc = new RepositoryReadContext().WithRepository(entry.MasterRepository))
            {
                AccumulateNamespaceInfos(sinfos, entry.FS.IO.Read());
                AccumulateReplicationInfos(sinfos, entry);
            }
            InquireRepositoryInfos(sinfos);
            foreach (var si in sinfos)
            {
                // Only keys found by the other sources are checked, so a stream present solely in
                // the local cache never enters the table and is never purged.
                si.Value.InCache = RM.LocalStreamCache.Head(si.Key);
            }
            return sinfos;
        }

        /// <summary>
        /// Deletes each key whose InCache was set during collection, one Delete call per key, and
        /// traces how many keys were deleted.
        /// </summary>
        private void PurgeLocalCache(IInstructionContext ic, StreamInfos sinfos)
        {
            ILocalStreamRepository lcache = RM.LocalStreamCache;
            var keyset = GetStreamKeySet(sinfos, i => i.InCache);

            foreach (var streamkey in keyset.StreamKeys)
            {
                lcache.Delete(streamkey);
            }
            Trace(true, "M5054-01: deleted " + keyset.StreamKeys.Count + " stream(s) from LSR.");
        }

        /// <summary>
        /// Sends the Unretainable keys, those in the repository but neither referenced by the
        /// namespace nor marked as metadata, to the master repository's IRetentionControl under the
        /// collection's storage group.
        /// </summary>
        private async Task UnRetain(IInstructionContext ic, StreamInfos sinfos)
        {
            var repository = sinfos.Entry.MasterRepository;
            var topurge = GetStreamKeySet(sinfos, i => i.MatchClass(StreamClass.Unretainable));

            // With no matching keys the retention service is not requested and nothing is traced.
            if (topurge.StreamKeys.Any())
            {
                repository.GetRepositoryService(out IRetentionControl rc, sinfos.Entry.Security);
                await rc.Unretain(sinfos.StorageGroup, topurge.StreamKeys);
                Trace(true, "M5055-02: unretained " + topurge.StreamKeys.Count + " stream(s) from " + repository.Location.Quote() + ".");
            }
        }

        /// <summary>
        /// Does nothing when the entry has no master repository. Otherwise it lists the streams the
        /// retention service holds for the storage group derived from the collection URI (SHA-256,
        /// then Base32), blocking on the result, and records them with flag 0, their file size and
        /// their metadata marker.
        /// </summary>
        private void InquireRepositoryInfos(StreamInfos sinfos)
        {
            ICollectionManagerEntry entry = sinfos.Entry;
            var repository = entry.MasterRepository;

            if (repository != null)
            {
                repository.GetRepositoryService(out IRetentionControl rc, entry.Security);

                string storagegroup = entry.CollectionURI.ToSHA256().ToBase32();
                var si = rc.GetStreamInfos(storagegroup).Result;

                AccumulateStreamInfo(sinfos, 0, si.StreamInfos.Select(s => (s.StreamKey, s.FileSize, s.IsMetadata)));
            }
        }

        private void UnRetainRetentions(IRepositoryLocator repository, ICollectionManagerEntry entry, StreamKeyCollection keyset)
        {
        }

        /// <summary>
        /// Pages through the replication records kept in the namespace database; a namespace
        /// without a database yields an empty list.
        /// </summary>
        private List<StreamReplicationStatus> ReadReplicationStreamInfos(ICollectionManagerEntry entry)
        {
            var srslist = new List<StreamReplicationStatus>();

            if (entry.FS.IO is INamespaceWithDatabase nsdb)
            {
                using (var dcc = new DbCommandContext(nsdb.GetConnection(), true))
                {
                    DateTime fromdt = DateTime.Parse("2000-01-01");
                    while (default(DateTime) != fromdt)
                    {
                        var srsbatch = DORLERIAReplicationDA.Pull(dcc, entry.CollectionURI, null, entry.UseAggregation, 20, fromdt).ToList();
                        // Each batch continues from the last timestamp of the previous one; an
                        // empty batch makes LastOrDefault return default(DateTime), which ends the
                        // loop.
                        fromdt = srsbatch.Select(r => r.ReplicationTimestamp).LastOrDefault();
                        foreach (var srs in srsbatch)
                        {
                            // The source string is parsed into a locator here so that
                            // AccumulateReplicationInfos can expand it into stream keys.
                            srs.Locator = LocatorFormatter.FromSourceString(srs.Source);
                        }
                        srslist.AddRange(srsbatch);
                    }
                }
            }
            return srslist;
        }

        /// <summary>
        /// Merges (key, length, metadata) tuples into the table, where index picks the source flag
        /// to set (0 repository, 1 replication content, 2 namespace). A key reported more than
        /// once, by one source or several, folds into one entry.
        /// </summary>
        private void AccumulateStreamInfo(StreamInfos sinfos, int index, IEnumerable<(byte[] streamKey, long length, bool isMetadata)> streamkeys)
        {
            foreach (var info in streamkeys)
            {
                var key = info.streamKey;
                var length = info.length;
                var ismetadata = info.isMetadata;

                // Length comes from the first source that reports the key; later reports of the
                // same key leave it unchanged.
                if (!sinfos.TryGetValue(key, out var sinfo))
                {
                    sinfo = new StreamInfo();
                    sinfo.Length = length;
                    sinfos.Add(key, sinfo);
                }
                sinfo.SetFlag(index);
                sinfo.SetMetadata(ismetadata);
            }
        }
        /// <summary>
        /// Expands each replication record's locator into its streams and marks them with flag 1; a
        /// stream counts as metadata when the record's ContentClass is 1.
        /// </summary>
        private void AccumulateReplicationInfos(StreamInfos sinfos, ICollectionManagerEntry entry)
        {
            List<RepositoryStreamInfo> rsilist = null;
            List<StreamReplicationStatus> srslist = null;

            srslist = ReadReplicationStreamInfos(entry);
            foreach (var srs in srslist)
            {
                try
                {
                    rsilist = LocatorEnumerator.ExpandLocator(srs.Locator).ToList();
                    AccumulateStreamInfo(sinfos, 1, rsilist.Select(s => (s.StreamKey, s.Length, 1 == srs.ContentClass)));
                }
                catch (Exception e)
                {
                    // A locator that cannot be expanded is logged as a warning and skipped, so its
                    // streams lack the replication flag while the remaining records are still
                    // processed.
                    Trace(true, LogSeverity.warning, "W5055-07: content " + DigestFormatter.To20String(srs.ContentKey) + " locator unavailable:", e);
                }
            }
        }

        /// <summary>
        /// Marks every stream referenced by the namespace change set with flag 2; this source never
        /// sets the metadata marker.
        /// </summary>
        private void AccumulateNamespaceInfos(StreamInfos sinfos, ChangeSet cset)
        {
            List<RepositoryStreamInfo> rsilist = null;

            rsilist = cset.ExpandLocators().ToList();
            AccumulateStreamInfo(sinfos, 2, rsilist.Select(s => (s.StreamKey, s.Length, false)));
        }


        /// <summary>
        /// Gathers the keys whose StreamInfo satisfies condition, in dictionary enumeration order,
        /// into a new StreamKeyCollection.
        /// </summary>
        private StreamKeyCollection GetStreamKeySet(StreamInfos sinfos, Func<StreamInfo, bool> condition)
        {
            var keyset = new StreamKeyCollection();
            keyset.StreamKeys = sinfos.Where(p => condition(p.Value)).Select(p => p.Key).ToList();

            return keyset;
        }
        #endregion


        /// <summary>
        /// Holds the per-key flags from all sources plus the cache result; MatchClass and GetClass
        /// derive their answers only from these.
        /// </summary>
        class StreamInfo
        {
            public long Length;
            public bool InRepository => _flags[0];
            public bool InContent => _flags[1];
            public bool InCache { get; set; }
            public bool InNamespace => _flags[2];

            public bool IsMetadata { get; private set; }
            public StreamClass Class => GetClass();
            /// <summary>
            /// Indexed 0 repository, 1 replication content, 2 namespace, matching the index
            /// arguments passed to AccumulateStreamInfo.
            /// </summary>
            private bool[] _flags = new bool[3];

            public void SetFlag(int index)
            {
                _flags[index] = true;
            }
            public void SetMetadata(bool metadata)
            {
                // Combined with OR, so once any source reports the stream as metadata it stays
                // metadata.
                this.IsMetadata |= metadata;
            }

            /// <summary>
            /// Tests one category, and categories are not exclusive. Example: InRepository true,
            /// InNamespace false and IsMetadata false match Unused, Repository and Unretainable.
            /// CachedLocally reads InCache, which is only filled at the end of collection.
            /// </summary>
            public bool MatchClass(StreamClass sclass)
            {
                bool matched = false;

                switch (sclass)
                {
                    case StreamClass.Unused: matched = (!InNamespace && !IsMetadata); break;
                    case StreamClass.ContentInUse: matched = InNamespace; break;
                    case StreamClass.MetadataInUse: matched = IsMetadata; break;
                    case StreamClass.CachedLocally: matched = InCache; break;
                    case StreamClass.Repository: matched = InRepository; break;
                    case StreamClass.Unretainable: matched = (InRepository && !InNamespace && !IsMetadata); break;
                }
                return matched;
            }
            /// <summary>
            /// Single-class view with precedence namespace, then metadata, then Unused;
            /// InRepository and InCache do not affect it.
            /// </summary>
            private StreamClass GetClass()
            {
                if (InNamespace) return StreamClass.ContentInUse;
                if (IsMetadata) return StreamClass.MetadataInUse;
                return StreamClass.Unused;
            }
        }

        /// <summary>
        /// Maps stream key bytes to their StreamInfo and carries the collection entry whose
        /// repository and security the purge steps use.
        /// </summary>
        class StreamInfos : Dictionary<byte[], StreamInfo>
        {
            public ICollectionManagerEntry Entry { get; }
            /// <summary>
            /// Derived the same way as the storage group in InquireRepositoryInfos, so unretain
            /// targets the group that was listed.
            /// </summary>
            public string StorageGroup => Entry.CollectionURI.ToSHA256().ToBase32();


            /// <summary>
            /// Arrays compare by reference as dictionary keys by default; the comparer passed here
            /// decides when keys from different sources fall into one entry.
            /// </summary>
            public StreamInfos(ICollectionManagerEntry entry) : base(new ByteArrayComparer())
            {
                Entry = entry;
            }
        }

        /// <summary>
        /// PrintStreamInfos walks these values in declared order, so the numbering sets the row
        /// order of the report.
        /// </summary>
        enum StreamClass
        {
            Unused = 0,
            ContentInUse = 1,
            MetadataInUse = 2,
            CachedLocally = 3,
            Repository = 4,
            Unretainable = 5
        }
    }
}
