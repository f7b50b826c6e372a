/*
 * Reads one page of replication data by calling CUBE_P_ReplicationRead and sorting the returned
 * objects into a header, a trailer and ordinary records. The largest anchor RTS becomes the page's
 * RTS, and the trailer supplies its RID. After the read, each signature, each attachment and each
 * anchor with content is expanded so that its content record comes directly before it. These
 * content records are read through the same open database context, so a consumer sees the content
 * before the record that refers to it.
 */
namespace DRATAVEL.Replication
{
    using Common;
    using Common.Data;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Diagnostics;
    using System.Linq;

    using DRATAVEL.Serialization;
    using DRATAVEL.SQL.Abstract;

    using Replication.Data;

    public class CUBE4456ReplicationReader
        : DatabaseAccessorBase, IReplicationReader
    {
        public CUBE4456ReplicationReader(Func<IDbConnection> factory)
            : base(factory)
        {
        }

        protected bool Verbose
        {
            get { return ClassTrace.IsTraceEnabled(typeof(CUBE4456ReplicationReader)); }
        }

        /// <summary>
        /// SQL tracing is on when the base class enables it or when this class has verbose tracing
        /// on.
        /// </summary>
        protected override bool ShowSQL
        {
            get { return base.ShowSQL || Verbose; }
        }

        public ReplicationReadResult ReplicationRead(ReplicationReadParameters parameters)
        {
            var result = new ReplicationReadResult();

            var records = new List<ReplicationRecord>();

            Stopwatch sw = Stopwatch.StartNew();

            using (var db = OpenDatabase())
            {
                {
                    db.PrepareProcedure("CUBE_P_ReplicationRead");

                    db.AddParameter("Action", "default");
                    db.AddDateTimeParameter("RTSAfter", parameters.RTSAfter);
                    db.AddDateTimeParameter("RTSBefore", parameters.RTSBefore);
                    db.AddParameter("RID", parameters.RID);
                    db.AddParameter("MaxCount", parameters.MaxCount);
                    // The entity kind is sent as the lowercase name of the enum value.
                    db.AddParameter("EntityKind", parameters.EntityKind.ToString().ToLower());
                    db.AddParameter("EntityKey", parameters.EntityKey);

                    TraceSQL(db, $"M4456-03: CUBE procedure [CUBE_P_ReplicationRead] {parameters.EntityKey?.To20String()}:");

                    foreach (var o in ReadRecords(db))
                    {
                        Trace(false, $"M4708-04: CUBE replication record [{o}]:",
                            o.ToDebugString());

                        if (o is DRATAVEL.Replication.Data.ReplicationHeader header)
                        {
                            result.Header = header;
                        }
                        else if (o is DRATAVEL.Replication.Data.ReplicationTrailer trailer)
                        {
                            // A trailer with RID 0 has its LastRTS reset to default. result.RID is
                            // taken only from a trailer.
                            if (trailer.RID == 0)
                                trailer.LastRTS = default;

                            result.Trailer = trailer;
                            result.RID = trailer.RID;
                        }
                        else if (o is ReplicationRecord rr)
                        {
                            records.Add(rr);

                            if (rr is DRATAVEL.Replication.Data.AnchorReplicationRecord ar)
                            {
                                // Anchors must arrive with non-decreasing RTS, and equal values
                                // are accepted. Example: 10:00 and then 10:05 raise result.RTS to
                                // 10:05, and a following 10:03 logs a warning and aborts the whole
                                // read with an exception.
                                if (result.RTS < ar.RTS)
                                {
                                    result.RTS = ar.RTS;
                                }
                                else if (ar.RTS < result.RTS)
                                {
                                    Warning(true, $"W5128-04: RTS is past: {ar.RTS:O} < {result.RTS:O}");

                                    throw new ApplicationException("E4757-13: replication sequence problem.");
                                }
                            }
                            else if (rr is DRATAVEL.Replication.Data.ContentReplicationRecord cr)
                            {
                            }
                        }
                        else
                        {
                            Warning(true, $"W4460-07: CUBE replication record [{o}] was not used.");
                        }
                    }

                    // ToList forces the lazy PrependContentRecords calls to run now, while db is
                    // still open, because they issue further reads on it.
                    result.Records =
                        records
                        .SelectMany(r => PrependContentRecords(db, r))
                        .ToList();
                }
            }

            return result;
        }

        /// <summary>
        /// This is an iterator that yields a content record, when one applies, followed by the
        /// record itself. An anchor whose ContentLength is 0 or less yields only itself, and any
        /// other record type also yields only itself.
        /// </summary>
        private IEnumerable<ReplicationRecord> PrependContentRecords(DbCommandContext db, ReplicationRecord record)
        {
            if (record is DRATAVEL.Replication.Data.SignatureReplicationRecord signature)
            {
                yield return ReadContentRecord(db, signature.CertificateContentKey);
            }
            else if (record is DRATAVEL.Replication.Data.AnchorReplicationRecord anchor)
            {
                if (0 < anchor.ContentLength)
                    yield return ReadContentRecord(db, anchor.AnchorKey);
            }
            else if (record is DRATAVEL.Replication.Data.AttachmentReplicationRecord attachment)
            {
                yield return ReadContentRecord(db, attachment.ContentKey);
            }

            yield return record;
        }
    }
}
