/*
 * Keeps content-addressed objects as files under an existing local directory, keyed by the 32-byte
 * SHA-256 digest of their content. Incoming data is copied to a system temporary file through a
 * digesting stream. The resulting key then selects a LocalStreamEntry, which performs the install,
 * read, existence check and unload. Entries are created on demand in a locked dictionary, and file
 * paths and directory cleanup come from the key's base32 form.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DORLERIA.Diagnostics;
using DORLERIA.Streams.Abstract;
using DORLERIA.Streams.Data;
using Common;
using Security.Streams;

namespace DORLERIA.Streams.Caching
{
    /// <summary>
    /// A local repository for a content-addressed DORLERIA stream. Stores objects as files in a local cache directory.
    /// </summary>
    public class LocalStreamRepository : IStreamRepository, ILocalStreamRepository
    {
        #region construction

        /// <summary>
        /// Constructor
        /// </summary>
        public LocalStreamRepository(string localdirectory)
        {
            // Interlocked keeps instance IDs unique across threads. Because the shared counter
            // starts at 0, the first ID is 1.
            ID = Interlocked.Increment(ref _seed);

            // The cache root must already exist; it is not created here.
            if (!Directory.Exists(localdirectory))
                throw new DirectoryNotFoundException($"E4259-27: directory {localdirectory.Quote()} was not found.");

            LocalCacheDirectory = localdirectory;
            _entries = new Dictionary<StreamKey, LocalStreamEntry>();

            Trace(Verbose, LogSeverity.information, "M4374-09: local stream repository LSR is using " + LocalCacheDirectory.Quote() + ".", Log.GetStackTrace());
        }

        #endregion

        #region properties

        protected virtual bool Verbose => ClassTrace.IsTraceEnabled(typeof(DORLERIALocalStreamRepositoryTraceFlag));


        public int ID { get; }

        public string Location => ".";

        /// <summary>
        /// Physical location of this local-stream repository
        /// </summary>
        public string LocalCacheDirectory { get; }

        public string PhysicalLocation => LocalCacheDirectory;

        #endregion

        #region functions

        public override string ToString() => GetType().Name + "(" + ID + ")";

        protected void Trace(bool condition, LogSeverity severity, string message, params object[] data)
        {
            if (condition)
                Log.Create(severity).WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
        }

        protected void Trace(bool condition, string message, params object[] data)
        {
            if (condition)
                Trace(true, LogSeverity.debug, message, data);
        }

        protected void Check(bool condition, string message = null)
        {
            if (!condition)
                throw new ApplicationException(message ?? "M4312-04: LSR check error.");
        }

        #endregion

        #region IRepository: reading

        public Stream Get(byte[] streamkey, object parameter = null) => ReadFile(streamkey);

        public bool Head(byte[] streamkey, object parameter = null) => GetLocalStream(streamkey, true).Exists();

        #endregion

        #region IStreamRepository

        public byte[] Put(Stream stream, object parameter = null)
        {
            string tempfile = GetTemporaryFile();

            // compute the sha-256 digest (stream-key) of the stream and write it to the temp file

            byte[] streamkey;
            // The key is known only after the whole source has been copied, so the data cannot be
            // written straight to its final path.
            using (FileStream tempstream = new FileStream(tempfile, FileMode.Create))
            using (SHA256DigestWriteStream digeststream = new SHA256DigestWriteStream(tempstream))
            {
                stream.CopyTo(digeststream);
                streamkey = digeststream.GetDigest();
                // temp stream is disposed and closed here
            }

            // finally, move it into place in the cache

            InstallFile(streamkey, tempfile);
            return streamkey;
        }

        /// <summary>
        /// Both install methods create the entry if needed and leave the actual install to
        /// LocalStreamEntry.
        /// </summary>
        public CacheInstallResult InstallFile(byte[] streamkey, string filename) => GetLocalStream(streamkey, true).InstallFile(filename);

        public Task<CacheInstallResult> InstallFileAsync(byte[] streamkey, string filename) => GetLocalStream(streamkey, true).InstallFileAsync(filename);

        public async Task<CacheInstallResult> InstallStreamAsync(Stream source)
        {
            // write input to the cache

            string temporaryfile = GetTemporaryFile();

            try
            {
                byte[] streamkey;

                using (FileStream destination = File.Open(temporaryfile, FileMode.Create))
                using (SHA256DigestWriteStream digeststream = new SHA256DigestWriteStream(destination))
                {
                    await source.CopyToAsync(digeststream);
                    streamkey = digeststream.GetDigest();
                    // closes file here
                }

                // then move the temporary file into the cache

                return await GetLocalStream(streamkey, true).InstallFileAsync(temporaryfile);
            }
            finally
            {
                // File.Delete does nothing when the file is already gone. The temporary file is
                // therefore removed whether the install consumed it, failed, or threw.
                File.Delete(temporaryfile);
            }
        }

        public Stream ReadFile(byte[] streamkey)
        {
            var entry = GetLocalStream(streamkey, true);
            var stream = entry.GetStream();
            return stream;
        }

        public string GetTemporaryFile()
        {
            // create file in the system temp directory

            string file = Path.GetTempFileName();
            // Passing false keeps this trace silent regardless of settings.
            Trace(false, "M4258-11: using temporary file " + file.Quote() + ".", Log.GetStackTrace());
            return file;
        }

        public async Task<bool> Delete(byte[] streamkey)
        {
            LocalStreamEntry entry = GetLocalStream(streamkey, true);
            // Returns true only when Unload reports removal. The entry itself stays in the
            // in-memory map.
            bool removed = entry != null && await entry.Unload();
            return removed;
        }

        internal string[] DeriveCacheDirectory(byte[] streamkey)
        {
            // decompose the base32 name into directory segments: content/ab/cd

            string segment = streamkey.ToBase32();

            // The first four base32 characters give a two-level fan-out, so a key whose base32
            // form starts with ABCD lands in content/AB/CD.
            return new[] { "content", segment.Substring(0, 2), segment.Substring(2, 2) };
        }

        internal string DeriveCacheFileName(byte[] streamkey)
        {
            var segments = new List<string>();

            segments.Add(LocalCacheDirectory);
            segments.AddRange(DeriveCacheDirectory(streamkey));
            // The file name repeats the full base32 key with a .mob suffix, for example
            // root/content/AB/CD/ABCD….mob.
            segments.Add(streamkey.ToBase32() + ".mob");

            return Path.Combine(segments.ToArray());
        }

        #endregion

        #region caching

        private readonly Dictionary<StreamKey, LocalStreamEntry> _entries;

        /// <summary>
        /// Rejects keys that are not 32 bytes long, the SHA-256 size. Interning through
        /// StreamKeyManager hands back one shared StreamKey per digest, so concurrent callers for
        /// one key share a single entry. The lock covers both the lookup and the insert.
        /// </summary>
        private LocalStreamEntry GetLocalStream(byte[] streamkey, bool createif = true)
        {
            Check(32 == streamkey.Length, "E4312-05: LSR requires 256-bit stream-key.");
            StreamKey Sk = StreamKeyManager.LoadKey(streamkey);

            LocalStreamEntry le;
            lock (_entries)
            {
                if (!_entries.TryGetValue(Sk, out le) && createif)
                {
                    le = new LocalStreamEntry(this, Sk);
                    _entries.Add(Sk, le);
                }
            }

            return le;
        }

        internal void TryCleanupCacheDirectory(byte[] streamkey)
        {
            var segments = DeriveCacheDirectory(streamkey);

            // Walks upward from content/AB/CD to content/AB and then content. The first failed
            // delete stops the walk, which keeps parent directories that still hold other objects.
            for (int i = segments.Length; i > 0; i--)
            {
                if (!TryCleanupCacheDirectory(segments.Take(i)))
                    break;
            }
        }

        private bool TryCleanupCacheDirectory(IEnumerable<string> segments)
        {
            string full = Path.Combine(segments.Prepend(LocalCacheDirectory).ToArray());

            Trace(Verbose, "M4917-06: try cleanup " + full.Quote() + " ...");

            try
            {
                // Directory.Delete without the recursive flag throws on a non-empty directory,
                // which is what stops the walk at occupied folders.
                Directory.Delete(full);
                return true;
            }
            catch (Exception e)
            {
                Trace(Verbose, LogSeverity.warning, "W4916-06: LSR directory " + full.Quote() + " cleanup error: ", e);
                return false;
            }
        }

        #endregion

        /// <summary>
        /// Shared by all instances and used only to number them.
        /// </summary>
        private static int _seed;

    }
}
