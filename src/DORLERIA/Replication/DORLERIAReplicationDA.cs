/*
 * Wraps the stored-procedure calls for replication bookkeeping: reading replication status per
 * collection, setting up and reporting replication, pulling pending stream records, recording
 * upload results and reading change-set details. Every call runs on a DbCommandContext supplied by
 * the caller, which the method prepares, fills with named parameters and executes. Each procedure
 * call except ReportResult stores a failure in a local variable before rethrowing, so its finally
 * block can pass it to TraceSQL. TraceSQL writes a debug entry only when tracing is on, but always
 * writes a warning when an error is present. ReportResult logs its failure and does not rethrow.
 */
using System;
using System.Data;
using System.Linq;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

using Common;
using Common.Data;
using DORLERIA.Changes;
using DORLERIA.Publications.Data;
using DORLERIA.Streams.Data;
using DORLERIA.Streams.IO;
using DORLERIA.Replication.Data;

namespace DORLERIA.Replication
{
    public class DORLERIAReplicationDA
    {
        /// <summary>
        /// Record-type code read from column 0 of each row the status query returns; only
        /// SetupResult rows become results.
        /// </summary>
        private enum ReplicationRecordIdentifier
            {
            SetupResult                        = 1,
            }

        /// <summary>
        /// SQL tracing is on when tracing is enabled for either this class or the shared SQL trace
        /// flag. It is checked again on every access.
        /// </summary>
        protected static bool ShowSQL => ClassTrace.IsTraceEnabled(typeof(DORLERIAReplicationDA)) || ClassTrace.IsTraceEnabled(typeof(DORLERIA.Diagnostics.AONDBSQLTraceFlag));
        
        protected static void Trace(bool condition, string message, params object[] data)
            {
            if (condition)
                Log.CreateDebug().WithHeader("[{0,-30}] {1}", "DORLERIAReplicationDA", message).WithData(data).Submit();
            }

        /// <summary>
        /// Builds the logged data from the command's debug string, then the error (null on
        /// success), then any extra data. A successful call is logged only while ShowSQL is on. A
        /// failed call is always logged as a warning, with the error message added to the text.
        /// </summary>
        protected static void TraceSQL(DbCommandContext db, string message, Exception error = null, params object[] data)
            {
            object[] values = new object[] { db.ToDebugString(), error }.Concat(data).ToArray();

            if (error is null)
                Trace(ShowSQL, message, values);
            else
                Warning(true, message + " " + error.Message, values);
            }

        protected static void Warning(bool condition, string message, params object[] data)
            {
            if (condition)
                Log.CreateWarning().WithHeader("[{0,-30}] {1}", "DORLERIAReplicationDA", message).WithData(data).Submit();
            }

        /// <summary>
        /// Returns one CollectionReplicationStatus per collection, each holding one publisher entry
        /// per returned row. Null URIs are still sent as parameters.
        /// </summary>
        public static IEnumerable<CollectionReplicationStatus> QueryReplicationStatus(DbCommandContext db, string collectionuri = null, string repositoryuri = null)
            {
            List<CollectionReplicationStatus> r = new List<CollectionReplicationStatus>();

            Exception error = null;
            try
                {
                db.PrepareProcedure("DORLERIA_P_ReplicationQuery");
                db.AddParameter("CollectionURI", collectionuri);
                db.AddParameter("RepositoryURI", repositoryuri);

                using (IDataReader reader = db.Command.ExecuteReader())
                    {
                    // Rows from every result set are read, not only the first.
                    do
                        {
                        while (reader.Read())
                            {
                            int recordtype = reader.GetInt32(0);

                            switch (recordtype)
                                {
                                case (int)ReplicationRecordIdentifier.SetupResult:

                                    string collectionuri_ = reader.GetString(1);

                                    // Each row is grouped only against the last collection added,
                                    // so rows for one collection must arrive next to each other.
                                    // The sequence A, A, B gives two entries, with A holding two
                                    // publishers. The sequence A, B, A gives three entries, with A
                                    // appearing twice.
                                    if (collectionuri_ != r.LastOrDefault()?.CollectionURI)
                                        {
                                        CollectionReplicationStatus newcollection = new CollectionReplicationStatus();
                                        newcollection.Publications = new List<CollectionPublisherStatus>();
                                        newcollection.CollectionURI = collectionuri_;
                                        r.Add(newcollection);
                                        }

                                    CollectionPublisherStatus cpub = new CollectionPublisherStatus();
                                    cpub.CollectionURI       = collectionuri_;
                                    cpub.RepositoryURI       = reader.GetString(2);
                                    cpub.LastReplicatedRTS   = reader.ReadDateTime (3, true);
                                    cpub.LastChangeRTS       = reader.ReadDateTime (4, true);
                                    cpub.LastReceivedAT      = reader.ReadDateTime (5, true);
                                    cpub.InstanceKey         = reader.ReadBinary(6);

                                    // Last() is the entry just created or matched above, so the
                                    // publisher always lands under its own collection URI.
                                    r.Last().Publications.Add(cpub);
                                    break;

                                default:

                                    Warning(true, "W4265-08: record-type " + recordtype + " was not supported, ignored.");
                                    // continue applies to the while loop: after the warning, the
                                    // unknown row is skipped and reading goes on with the next
                                    // row.
                                    continue;
                                }
                            }
                        }
                    while (reader.NextResult());
                    }
                }
            catch (Exception x)
                {
                // Storing the exception before rethrowing lets the finally block log the failure
                // as a warning.
                throw (error = x).PreserveStackTrace();
                }
            finally
                {
                TraceSQL(db, "M4265-09: DORLERIA procedure [DORLERIA_P_ReplicationQuery]:", error);
                }

            return r;
            }

        public static void SetupReplication(DbCommandContext db, string collectionuri, string repositoryuri, byte[] collectionmanifest = null, bool isdisabled = false)
            {
            DateTime timestamp = UniqueTimeSource.GetUniqueTime();

            Exception error = null;
            try
                {
                db.PrepareProcedure("DORLERIA_P_ReplicationSetup");
                db.AddDateTimeParameter ("Timestamp",          timestamp);
                db.AddParameter         ("CollectionURI",      collectionuri);
                db.AddParameter         ("RepositoryURI",      repositoryuri);
                // The manifest is sent together with its SHA-256 hash, which goes in as
                // ManifestKey.
                db.AddParameter         ("CollectionManifest", collectionmanifest);
                db.AddParameter         ("ManifestKey",        collectionmanifest.ToSHA256());
                db.AddParameter         ("IsDisabled",         isdisabled);
                db.Command.ExecuteNonQuery();
                }
            catch (Exception x)
                {
                throw (error = x).PreserveStackTrace();
                }
            finally
                {
                TraceSQL(db, "M4265-10: DORLERIA procedure [DORLERIA_P_ReplicationSetup]:", error);
                }
            }

        /// <summary>
        /// Records the last replicated time, the last received time and an optional error message
        /// for a collection and repository.
        /// </summary>
        public static void ReportReplicationStatus(DbCommandContext db, string collectionuri = null, string repositoryuri = null, DateTime rtssubmitted = default(DateTime), DateTime atapplied = default(DateTime), string errormessage = null)
            {
            Exception error = null;
            DateTime timestamp = UniqueTimeSource.GetUniqueTime();

            try
                {
                db.PrepareProcedure("DORLERIA_P_ReplicationReport");
                db.AddDateTimeParameter("Timestamp", timestamp);
                db.AddParameter("CollectionURI", collectionuri);
                db.AddParameter("RepositoryURI", repositoryuri);
                db.AddDateTimeParameter("LastReplicatedRTS", rtssubmitted);
                db.AddDateTimeParameter("LastReceivedAT", atapplied);
                db.AddParameter("ErrorMessage", errormessage);
                db.Command.ExecuteNonQuery();
                }
            catch (Exception x)
                {
                throw (error = x).PreserveStackTrace();
                }
            finally
                {
                TraceSQL(db, "M4265-60: DORLERIA procedure [DORLERIA_P_ReplicationReport]:", error);
                }
            }

        /// <summary>
        /// Fetches up to recordcountlimit pending stream records for a collection, as
        /// StreamReplicationStatus items in the order the reader returns them. UseAggregate is sent
        /// as 1 or 0.
        /// </summary>
        public static IEnumerable<StreamReplicationStatus> Pull(DbCommandContext db, string collectionuri, string repositoryuri, bool useaggregate, int recordcountlimit = 20, DateTime lastrts = default(DateTime))
            {
            Exception error = null;

            List<StreamReplicationStatus> items = new List<StreamReplicationStatus>();
            try
                {
                db.PrepareProcedure("DORLERIA_P_Replication_PULL");
                db.AddParameter("CollectionURI", collectionuri);
                db.AddParameter("UseAggregate", useaggregate ? 1 : 0);
                db.AddParameter("RecordCountLimit", recordcountlimit);

                // RepositoryURI and LastRTS are added only when supplied. An omitted value is left
                // out of the call entirely, rather than sent as null or as the DateTime default.
                if (!(repositoryuri is null))
                    db.AddParameter("RepositoryURI", repositoryuri);

                if (default(DateTime) != lastrts)
                    db.AddDateTimeParameter("LastRTS", lastrts);

                using (IDataReader reader = db.Command.ExecuteReader())
                    {
                    do
                        {
                        while (reader.Read())
                            {
                            StreamReplicationStatus item = new StreamReplicationStatus();
                            // Column 0 is not read here; fields start at column 1.
                            item.ReplicationTimestamp = reader.ReadDateTime(1);
                            item.ContentClass         = reader.ReadInt32(2, false, 0);
                            item.ContentKey           = reader.ReadBinary(3);

                            // The source column holds bytes, which are decoded as UTF-8 text.
                            item.Source               = Encoding.UTF8.GetString(reader.ReadBinary(4));
                            item.ChangeSetIdentifier  = reader.ReadString(5);
                            item.ChangeSetTime        = reader.ReadDateTime(6);
                            item.Author               = reader.ReadString(7);

                            items.Add(item);
                            }
                        }
                    while (reader.NextResult());
                    }
                }
            catch (Exception x)
                {
                throw (error = x).PreserveStackTrace();
                }
            finally
                {
                // The pulled items go into the trace; after a failure, these are the rows read
                // before the error.
                TraceSQL(db, "M4265-61: DORLERIA procedure [DORLERIA_P_Replication_PULL]:", error, items.ToDebugString());
                }

            return items;
            }

        /// <summary>
        /// Sends one StreamBinding call per upload result, reusing one prepared command. Failures
        /// are logged as warnings and not rethrown. The caller therefore sees no error, and results
        /// after the failing one are not sent.
        /// </summary>
        public static void ReportResult(DbCommandContext db, ReplicationResult rr)
            {
            Exception error = null;
            try
                {
                // Runs only when UploadResults is a List<RepositoryUploadResult> with at least one
                // entry; any other type, or an empty list, sends nothing.
                if (rr.UploadResults is List<RepositoryUploadResult> results)
                if (0 < results.Count)
                    {
                    DateTime timestamp = UniqueTimeSource.GetUniqueTime();

                    db.PrepareProcedure("DORLERIA_P_StreamBinding");
                    db.AddParameter("Timestamp", timestamp);
                    db.AddParameter("RepositoryURI", rr.RepositoryURI);
                    // The three per-result parameters are created once with null values. Only
                    // their Value changes inside the loop, so each ExecuteNonQuery sends the
                    // current result.
                    IDbDataParameter streamkeypar = db.AddParameter("StreamKey", null);
                    IDbDataParameter reqstatuspar = db.AddParameter("ReplicationStatus", null);
                    IDbDataParameter errormessagepar = db.AddParameter("ErrorMessage", null);

                    foreach (RepositoryUploadResult result in results)
                        {
                        streamkeypar.Value = result.StreamKey;
                        // Success maps to status 0 and failure to 1.
                        reqstatuspar.Value = result.Success ? 0 : 1;
                        errormessagepar.Value = NormalizeErrorMessage(result.Error?.ToSummaryString());
                        // This is logged before the command runs, so the trace shows the values
                        // being sent. It appears only while ShowSQL is on.
                        TraceSQL(db, "M5015-21: DORLERIA procedure [DORLERIA_P_StreamBinding]:");
                        db.Command.ExecuteNonQuery();
                        }
                    }
                }
            catch (Exception x)
                {
                error = x;
                TraceSQL(db, "M5015-21: DORLERIA procedure [DORLERIA_P_StreamBinding]:", error);
                }
            }

        /// <summary>
        /// Turns a multi-line error summary into one line of at most 256 characters; null stays
        /// null. Each CR and each LF becomes its own space, so a CR LF pair becomes two spaces. A
        /// 300-character result keeps only its first 256 characters.
        /// </summary>
        private static string NormalizeErrorMessage(string argument)
            {
            if (argument is null)
                return default(string);

            string q = Regex.Replace(argument, @"\n|\r", m => " ");
            return 256 < q.Length ? q.Substring(0, 256) : q;
            }

        /// <summary>
        /// Reads the identifier, time and author of one change set. If several rows come back, the
        /// last one wins. If none come back, the default ChangeSetStatus value is returned.
        /// </summary>
        public static ChangeSetStatus GetChangeSetStatus(DbCommandContext db, string collectionuri, byte[] changesetkey)
            {
            Exception error = null;
            ChangeSetStatus r = default(ChangeSetStatus);
            try
                {
                db.PrepareProcedure("DORLERIA_P_ChangeSetRead");
                db.AddParameter("CollectionURI", collectionuri);
                db.AddParameter("ChangeSetKey", changesetkey);

                using (IDataReader reader = db.Command.ExecuteReader())
                    {
                    do
                        {
                        while (reader.Read())
                            {
                            r = new ChangeSetStatus();
                            r.ChangeSetIdentifier  = reader.ReadString(1);
                            r.ChangeSetTime        = reader.ReadDateTime(2);
                            r.Author               = reader.ReadString(3);
                            }
                        }
                    while (reader.NextResult());
                    }
                }
            catch (Exception x)
                {
                throw (error = x).PreserveStackTrace();
                }
            finally
                {
                TraceSQL(db, "M4278-10: DORLERIA procedure [DORLERIA_P_ChangeSetRead]:", error);
                }

            return r;
            }
        }
    }
