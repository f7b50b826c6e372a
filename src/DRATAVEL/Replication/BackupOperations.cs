/*
 * Moves replication data between a database and CUBE4711 backup files, using
 * CUBE4456ReplicationReader and CUBE4456ReplicationWriter. Backup reads pages starting after the
 * file's LastRTS, advances by RID, and writes each page to the file until a page comes back empty.
 * Restore loads every record from a file and passes them to the writer in a single Write call.
 * TraceDumpToFile pages the same way but writes debug text instead of a backup. ImportContent
 * stores a stream in a repository only when its key is missing, and BackupFileManager also uses it
 * as a content sink.
 */
namespace DRATAVEL.Replication
{
    using System;
    using System.Data;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Threading.Tasks;

    using global::Security.Context;

    using DORLERIA;

    using Common;
    using Common.Data;

    using DRATAVEL.SQL.Abstract;
    using DRATAVEL.Exceptions;
    using DRATAVEL.Data;
    using DRATAVEL.Replication.Data;
    using DRATAVEL.Diagnostics;
    using DRATAVEL.Serialization;

    public class BackupOperations
    {
        public delegate System.Data.IDbConnection ConnectionSource();

        public static bool ShowDetails
        {
            get { return ClassTrace.IsTraceEnabled(typeof(CUBEBackupDetailsTraceFlag)); }
        }

        public static bool Verbose
        {
            get { return ClassTrace.IsTraceEnabled(typeof(BackupOperations)) || ClassTrace.IsTraceEnabled(typeof(CUBEBackupVerboseTraceFlag)); }
        }

        #region Tracing

        private static void Trace(bool condition, LogSeverity severity, string message, params object[] data)
        {
            if (condition)
            {
                Log.Create(severity)
                    .WithHeader("[{0,-30}] {1}", nameof(BackupOperations), message)
                    .WithData(data)
                    .Submit();
            }
        }

        #endregion

        /// <summary>
        /// A maxcount of 0 is passed unchanged as MaxCount on every page request.
        /// </summary>
        public static void TraceDumpToFile(Func<IDbConnection> cs, string dumpfilename, int maxcount = 0)
        {
            using (var dumpfile = new StreamWriter(dumpfilename))
            {
                // Holds the trailer LastRTS from the previous page; it is copied into the final
                // effective trailer before that trailer is dumped.
                DateTime lastrts = default;
                var reader = new CUBE4456ReplicationReader(cs);
                var rrp = new ReplicationReadParameters();
                rrp.MaxCount = maxcount;
                // lastrtsafter keeps its default value for every request, so the dump moves
                // forward only through RID.
                var lastrtsafter = default(DateTime);
                int ridbefore = 0;
                ReplicationReadResult rrr;

                do
                {
                    rrp.RID = ridbefore;
                    rrp.RTSAfter = lastrtsafter;
                    rrr = reader.ReplicationRead(rrp);

                    Trace(ShowDetails, LogSeverity.debug, $"M5131-03: backup {rrr.Records.Count} records after {lastrtsafter:O} up to {rrr.RTS:O} rid {rrp.RID} .. {rrr.RID}:",
                        rrr.ToDebugString());

                    dumpfile.WriteLine($"----- {lastrtsafter:O} {rrp.RID} .. {rrr.RID}");

                    if (rrr.Header.IsEffective)
                        dumpfile.WriteLine(rrr.Header.ToDebugString());

                    foreach (ReplicationRecord r in rrr.Records)
                        dumpfile.WriteLine(r.ToDebugString());

                    // An effective trailer ends the dump at once; otherwise the loop continues as
                    // long as the last page returned any records.
                    if (rrr.Trailer.IsEffective)
                    {
                        rrr.Trailer.LastRTS = lastrts;

                        dumpfile.WriteLine(rrr.Trailer.ToDebugString());

                        break;
                    }

                    lastrts = rrr.Trailer.LastRTS;

                    ridbefore = rrr.RID;
                }
                while (0 < rrr.Records.Count);
            }
        }

        /// <summary>
        /// When a repository is given, content is included and fetched from it by key. The file is
        /// disposed once the backup finishes or throws.
        /// </summary>
        public static async Task Backup(Func<IDbConnection> cs, string filename, IStreamRepository? lsr = null, int? maxcount = null)
        {
            using (var bup = new CUBE4711BackupFile())
            {
                if (lsr is not null)
                {
                    bup.IncludeContent = true;

                    bup.ContentSource = ck
                        => Task.FromResult<Stream>(lsr.Get(ck));
                }

                await bup
                    .Open(filename);

                await Backup(cs, bup, maxcount);
            }
        }

        /// <summary>
        /// The cast means any IStorageBackupFile other than a CUBE4711BackupFile fails with
        /// InvalidCastException.
        /// </summary>
        public static async Task Backup(Func<IDbConnection> cs, IStorageBackupFile bfile, int? maxcount = null)
        {
            CUBE4711BackupFile bup = (CUBE4711BackupFile)bfile;

            int count = 0;

            var reader = new CUBE4456ReplicationReader(cs);
            var rrp = new ReplicationReadParameters();
            // A null maxcount becomes 0.
            rrp.MaxCount = maxcount.HasValue ? maxcount.Value : 0;
            // Reading starts after the LastRTS already recorded in the backup file.
            rrp.RTSAfter = bup.LastRTS;

            var lastrts = rrp.RTSAfter;

            while (true)
            {
                ReplicationReadResult rrr = reader.ReplicationRead(rrp);

                // An effective trailer is stamped with the LastRTS carried forward, while other
                // pages update that carried value. Example: the file has T0 and page one's trailer
                // is not effective with LastRTS T1, so T1 is carried; page two's trailer is
                // effective and is written with LastRTS T1. With no intermediate page, T0 is
                // written.
                if (rrr.Trailer.IsEffective)
                    rrr.Trailer.LastRTS = lastrts;
                else
                    lastrts = rrr.Trailer.LastRTS;

                Trace(ShowDetails, LogSeverity.highlight, $"M5127-15: backup {rrr.Records.Count} records after {rrp.RTSAfter:O} ({rrr.Header.AfterRTS:O}) up to {rrr.Trailer.LastRTS:O}:",
                    rrr.ToDebugString());

                // Every page is written, including the final empty one, so the file also receives
                // that page's header and trailer.
                await bup.Write(rrr);

                count += rrr.Records.Count;

                // Each next request starts after the RID of the previous page, while RTSAfter
                // stays at its starting value.
                rrp.RID = rrr.RID;

                if (rrr.Records.Count == 0)
                    break;
            }

            Trace(Verbose, LogSeverity.debug, $"M5144-04: CUBE operation BACKUP processed {count} record(s).", Log.GetStackTrace());
        }

        /// <summary>
        /// With a repository, content found in the file is passed to ImportContent, which imports
        /// it only if the repository lacks its key.
        /// </summary>
        public static async Task Restore(Func<IDbConnection> cs, string filename, DRATAVEL.Security.IRepositoryCertificateCache ccm, DORLERIA.IStreamRepository? lsr = null)
        {
            using (var bup = new CUBE4711BackupFile())
            {
                if (lsr is not null)
                {
                    bup.ContentSink = (ck, s)
                        => ImportContent(lsr, ck, s);
                }

                await bup
                    .Open(filename);

                await Restore(cs, bup, ccm);
            }
        }

        public static async Task Restore(Func<IDbConnection> cs, IStorageBackupFile bfile, DRATAVEL.Security.IRepositoryCertificateCache? ccm = null)
        {
            CUBE4711BackupFile bup = (CUBE4711BackupFile)bfile;

            CUBE4456ReplicationWriter writer = new CUBE4456ReplicationWriter(cs);

            writer.CertificateCache = ccm;

            // The delegate logs its argument in base-32 form and returns it as given.
            writer.ContentToCache = ((byte[] contentkey)
                =>
            {
                Log.Restraint("R5128-01: @Restore: ContentToCache: {0}",
                    contentkey?.ToBase32() ?? "(unspecified)");

                return contentkey!;
            });

            // All records are loaded from the file before any is written, and they are then
            // written on one open connection in file order.
            ReplicationWriteParameters rwp = await bup.GetRecords();

            Trace(true, LogSeverity.pimp, "M5131-06: restore " + rwp.Records.Count.ToString() + " record(s) ...");

            writer.Write(rwp);
        }

        /// <summary>
        /// If the repository already has contentkey, the stream is not read and the key passed in
        /// is returned. Otherwise the stream is stored and the key from Put replaces it. The task
        /// is always already completed.
        /// </summary>
        internal static Task<byte[]> ImportContent(IStreamRepository lsr, byte[] contentkey, Stream s)
        {
            if (!lsr.Head(contentkey))
            {
                contentkey = lsr.Put(s);

                Log.Create(LogSeverity.network)
                    .WithHeader($"M5130-07: import {DigestFormatter.To20String(contentkey)} into [{lsr}].")
                    .Submit();
            }

            return Task.FromResult(contentkey);
        }
    }
}
