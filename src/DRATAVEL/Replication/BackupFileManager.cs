/*
 * Keeps one process-wide cache of CUBE4711BackupFile objects keyed by file name, so that repeated
 * opens of the same name share one instance. OpenFile looks up or creates and registers the
 * instance under a lock. When it creates one and a stream repository is given, it connects the
 * instance's content source, sink and bindings to that repository. It then awaits Open outside the
 * lock on every call, cached or not. CloseFile drops the cache entry only if it still points to
 * the same instance. Unload empties the cache and disposes every file that was in it.
 */
namespace DRATAVEL.Replication
{
    using Common;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading.Tasks;

    using DORLERIA;

    using DRATAVEL.Data;
    using DRATAVEL.Diagnostics;
    using DRATAVEL.Exceptions;
    using DRATAVEL.Replication.Data;
    using DRATAVEL.SQL.Abstract;

    public static class BackupFileManager
    {
        #region Static Members

        private static bool Verbose
        {
            get { return ClassTrace.IsTraceEnabled(typeof(BackupFileManager)); }
        }

        #endregion

        #region Tracing

        private static void Trace(bool condition, LogSeverity severity, string message, params object[] data)
        {
            if (condition)
            {
                Log.Create(severity)
                    .WithHeader("[{0,-30}] {1}", nameof(BackupFileManager), message)
                    .WithData(data)
                    .Submit();
            }
        }

        #endregion

        #region Static Members

        /// <summary>
        /// The cache is shared by all callers and guarded by locking on the dictionary itself. Keys
        /// compare with invariant culture and ignore case, so "Data.bak" and "data.BAK" resolve to
        /// the same instance.
        /// </summary>
        static Dictionary<string, CUBE4711BackupFile> _sfiles =
            new Dictionary<string, CUBE4711BackupFile>(StringComparer.InvariantCultureIgnoreCase);

        public static async Task<CUBE4711BackupFile> OpenFile(string filename, IStreamRepository? lsr = null)
        {
            CUBE4711BackupFile? bup;

            // The lock covers only the lookup and registration; Open is awaited after the lock is
            // released, since a lock body cannot contain an await.
            lock (_sfiles)
            {
                if (!_sfiles.TryGetValue(filename, out bup))
                {
                    bup = new CUBE4711BackupFile();

                    _sfiles.Add(filename, bup);

                    // Delegates are attached only when the instance is first created, so a later
                    // call for a cached name keeps the first repository and ignores the lsr passed
                    // in.
                    if (lsr is not null)
                    {
                        bup.ContentSource = ck
                            => Task.FromResult<Stream>(lsr.Get(ck));

                        bup.ContentSink = (ck, s)
                            => BackupOperations.ImportContent(lsr, ck, s);

                        bup.ContentBindings = ()
                            => new ContentBindingRecord[]
                        {
                            new()
                            {
                                MachineName = Environment.MachineName,
                                URI = lsr.Location,
                            }
                        };
                    }

                    Trace(Verbose, LogSeverity.network, "M4715-05: CUBE backup file "
                        + filename.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " cached.");
                }
            }

            await bup
                .Open(filename);

            return bup;
        }

        public static void CloseFile(CUBE4711BackupFile bup)
        {
            lock (_sfiles)
            {
                // The instance is removed only if the entry under its FileName is this very
                // object, so closing a stale instance leaves a newer one cached; the instance is
                // disposed in either case.
                if (_sfiles.TryGetValue(bup.FileName, out CUBE4711BackupFile? c))
                    if (bup == c)
                        _sfiles.Remove(bup.FileName);
            }

            bup.Dispose();
        }

        public static void Unload()
        {
            IEnumerable<CUBE4711BackupFile> files;

            lock (_sfiles)
            {
                // The values are copied to a list and the dictionary is cleared under the lock, so
                // Dispose runs without holding it.
                files = _sfiles.Values.ToList();

                _sfiles.Clear();
            }

            foreach (CUBE4711BackupFile bfile in files)
                bfile.Dispose();
        }
        #endregion
    }
}
