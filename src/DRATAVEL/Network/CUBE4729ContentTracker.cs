/*
 * Matches content streams reported by a database against .mob files found on disk under registered
 * container directories, so that streams with no content anywhere can be counted. AddContainer
 * registers or updates a container by URI and recursively scans its directory, and AddContents
 * records database results. Both feed one stream table, so a stream reached through either path
 * becomes a single entry. Summary is rebuilt from the current tables on every read.
 */
using Common;
using DRATAVEL.Data;
using DRATAVEL.SQL;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;

namespace DRATAVEL.Network
{
    internal class CUBE4729ContentTracker
    {
        /// <summary>
        /// One instance exists per distinct URI and is shared by every stream found under it, so
        /// set membership in StreamEntry.Containers relies on reusing the same instance.
        /// </summary>
        private class ContainerEntry
        {
            public string ContainerURI;

            public ContentContainerStatus Status;

            public ContainerEntry(string uri)
            {
                this.ContainerURI = uri;
            }
        }

        private class StreamEntry
        {
            public DORLERIA.Streams.StreamKey StreamKey { get; }

            /// <summary>
            /// Re-scanning the same container adds nothing new here, because GetContainerEntry
            /// hands back the existing instance.
            /// </summary>
            public HashSet<ContainerEntry> Containers { get; }

            public bool IsContentInDatabase { get; private set; }

            public bool IsInDatabase { get; private set; }

            public int LocalState { get; private set; }

            public StreamEntry(DORLERIA.Streams.StreamKey streamkey)
            {
                this.StreamKey = streamkey;
                this.Containers = new HashSet<ContainerEntry>();
            }

            /// <summary>
            /// A later report for the same key overwrites these values, so the last database result
            /// wins.
            /// </summary>
            public void FoundInDatabase(bool hascontent, int localstate)
            {
                this.IsInDatabase = true;
                this.IsContentInDatabase = hascontent;
                this.LocalState = localstate;
            }

            public void FoundInContainer(ContainerEntry centry)
            {
                this.Containers.Add(centry);
            }
        }

        private readonly Dictionary<DORLERIA.Streams.StreamKey, StreamEntry> _stable;

        private readonly Dictionary<string, ContainerEntry> _ctable;

        /// <summary>
        /// Returns a new array on each read, in dictionary enumeration order.
        /// </summary>
        public ContentContainerStatus[] Containers
        {
            get
            {
                return _ctable.Values.Select(e => e.Status).ToArray();
            }
        }

        public ContentTrackerSummary Summary
        {
            get => this.ValidateSummary();
        }

        public CUBE4729ContentTracker()
        {
            _ctable = new Dictionary<string, ContainerEntry>();
            _stable = new Dictionary<DORLERIA.Streams.StreamKey, StreamEntry>();
        }

        private ContentTrackerSummary ValidateSummary()
        {
            ContentTrackerSummary summary = new ContentTrackerSummary();

            summary.NumberOfContainers = _ctable.Count;
            summary.NumberOfStreams = _stable.Count;
            // A stream counts as missing only when the database reports no content and no
            // container holds a file for it. For example, a stream with HasContent false that was
            // found in one container is not counted.
            summary.NumberOfMissingStreams = _stable.Values.Where(s => !s.IsContentInDatabase && s.Containers.Count == 0).Count();

            return summary;
        }

        public void AddContainer(ContentContainerStatus status)
        {
            ContainerEntry centry = GetContainerEntry(status.ContainerURI);

            // The status is replaced on re-adding, but links made to streams by earlier scans
            // stay.
            centry.Status = status;

            EnumerateLocalDirectory(centry, status.ContainerURI);
        }

        public void AddContents(ContentStatusCollection contents)
        {
            foreach (ContentStatus content in contents.Contents)
            {
                GetStreamEntry(content.ContentKey).FoundInDatabase(content.HasContent, content.LocalState);
            }
        }

        private void EnumerateLocalDirectory(ContainerEntry centry, string path)
        {
            foreach (string file in Directory.GetFiles(path, "*.mob"))
            {
                // On Windows, the "*.mob" pattern can also match longer extensions such as
                // ".mobx", so this exact comparison drops those files.
                if (Path.GetExtension(file) == ".mob")
                {
                    string shortname = Path.GetFileNameWithoutExtension(file);

                    // Only names that decode to exactly 32 bytes are taken as content keys; other
                    // files are skipped.
                    if (Base32Encoding.TryGetBytes(shortname, out byte[] b) && b.Length == 32)
                    {
                        this.GetStreamEntry(b).FoundInContainer(centry);
                    }
                }
            }

            foreach (string directory in Directory.GetDirectories(path))
            {
                // Files in any subdirectory are credited to the same top-level container.
                EnumerateLocalDirectory(centry, directory);
            }
        }

        [SuppressMessage("Style", "IDE0046")]
        private StreamEntry GetStreamEntry(byte[] contentkey)
        {
            StreamEntry entry;
            // Entries are keyed by the StreamKey rather than the raw array, because byte arrays
            // compare by reference and equal keys from disk and database would otherwise never
            // merge.
            DORLERIA.Streams.StreamKey key = DORLERIA.Streams.Caching.StreamKeyManager.LoadKey(contentkey);

            if (!_stable.TryGetValue(key, out entry))
            {
                entry = new StreamEntry(key);
                _stable.Add(key, entry);
            }

            return entry;
        }

        private ContainerEntry GetContainerEntry(string uri)
        {
            ContainerEntry entry;

            if (!_ctable.TryGetValue(uri, out entry))
            {
                entry = new ContainerEntry(uri);
                _ctable.Add(uri, entry);
            }

            return entry;
        }
    }
}
