/*
 * Merges the pending change-sets of a collection into aggregate change-sets, one per user name. It
 * uses a single stored procedure whose Action selects read-pending, read-changes or
 * discard-change-set. AggregateCollection opens one connection and loops. Each pass reads a batch
 * of at most MaximumNumberOfChangeSets pending IDs past the last ID seen, then reads each
 * change-set's records and groups them by user. Each group is written through the namespace, and
 * its originals are marked as aggregated by the new ID. The loop ends when a batch comes back
 * empty. Content with a single content-segment locator is gathered into a StreamContentAggregate
 * backed by the local stream repository.
 */
using DORLERIA;
using DORLERIA.Changes;
using DORLERIA.Content;
using DORLERIA.Database;
using DORLERIA.Database.Results;
using DORLERIA.Diagnostics;
using DORLERIA.Extensions;
using DORLERIA.FileSystems.Aggregation;
using DORLERIA.Interfaces;
using DORLERIA.Streams;
using DORLERIA.Streams.Abstract;
using Common;
using Common.Data;
using Common.Stateful;
using SOLDATRA.Client;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DORLERIA.FileSystems
{
    public class DORLERIA4925ChangeSetAggregator : StatefulObject
    {
        protected bool ShowSQL => ClassTrace.IsTraceEnabled(typeof(AONDBSQLTraceFlag));

        protected bool Verbose => ClassTrace.IsTraceEnabled(typeof(DORLERIAAggregationVerboseTraceFlag));

        public DORLERIA4925ChangeSetAggregator(INamespaceWithDatabase io, ILocalStreamRepository lsr)
        {
            IO = io;
            LSR = lsr;
            // Default batch size, sent as LimitOfRecords on every read-pending call.
            MaximumNumberOfChangeSets = 100;
        }

        public INamespaceWithDatabase IO
        {
            get;
        }

        public ILocalStreamRepository LSR
        {
            get;
        }

        public int MaximumNumberOfChangeSets
        {
            get;
            set;
        }

        /// <summary>
        /// Throws ApplicationException with the given message, or with a default coded message when
        /// none is given.
        /// </summary>
        protected void Check(bool condition, string message = null)
        {
            if (!condition)
            {
                throw new ApplicationException(message ?? "E4930-03: aggregator check error.");
            }
        }

        /// <summary>
        /// The arguments are built only when SQL tracing is on or an error is present. Extra data
        /// follows the command dump and the error, so data {x} is traced as {dump, error, x}.
        /// </summary>
        protected void TraceSQL(DbCommandContext db, string message, Exception error = null, params object[] data)
        {
            // This might seem unnecessau, but it is important to note that we are calling
            // the composite function which could be very expensive to call unessecarly.
            //
            if (ShowSQL || null != error)
            {
                Trace(true, message, new object[] { db.ToDebugString(), error }.Concat(data).ToArray());
            }
        }

        public IEnumerable<ChangeSet> AggregateCollection(string colluri)
        {
            IEnumerable<ChangeSet> list;
            // The connection is released when AggregateWork returns; AggregateWork returns a
            // filled list, so no work is deferred past that point.
            using (var db = new DbCommandContext(IO.GetConnection(), true))
            {
                list = AggregateWork(db, colluri);
            }
            return list;
        }

        private IEnumerable<ChangeSet> AggregateWork(DbCommandContext db, string colluri)
        {
            // Starts at 0 and is passed by ref, so each read-pending call receives the last ID of
            // the previous batch.
            int csid = 0;
            List<ChangeSet> csetCompleted = new List<ChangeSet>();
            while (true)
            {
                var csinfos = ReadPendingChangeSets(db, colluri, ref csid);
                if (!csinfos.Any())
                {
                    if (0 < csetCompleted.Count)
                    {
                        // Tracing occurs only when work was done.
                        //
                        Trace(Verbose, "M4930-06: DORLERIA aggregation completed with " + csetCompleted.Count.ToString() + 
                            " change-set(s).");
                    }
                    break;
                }

                Trace(Verbose, "M4925-13: DORLERIA aggregation found " + csinfos.Count.ToString() + " change-sets to be aggregated ...",
                    ObjectDebugFormatter.ToDebugString(csinfos));

                // Yields one aggregation per distinct user name in this batch; all of them share
                // the batch's stream aggregate.
                var results = ReadChanges(db, csinfos, colluri);
                foreach (var aggregate in results.Map.Values)
                {
                    Trace(Verbose, "M4926-03: DORLERIA aggregating change-set ...");

                    ChangeSet cset = aggregate.ChangeSet;
                    Check(cset.IsAggregate, null);

                    Trace(Verbose, "M4926-03: DORLERIA aggregated changeset, writing ...", cset.ToDebugString(), cset.ToXml());

                    // Write returns the stored change-set with its new ID in UserContext; the cast
                    // throws if that value is not an int, and Check rejects an ID of zero or
                    // below.
                    cset = ((INamespaceIO)IO).Write(cset);
                    int newid = (int)cset.UserContext;
                    Check(0 < newid, null);

                    // The originals are discarded only after the aggregate has been written, and
                    // they are tagged with the new ID.
                    DiscardChangeSets(db, colluri, aggregate, newid);

                    Trace(Verbose, "M4926-03: DORLERIA aggregating completed:", cset.ToDebugString());
                    csetCompleted.Add(cset);
                }
            }

            return csetCompleted;
        }

        /// <summary>
        /// Holds the two columns of a read-pending row: column 0 is the change-set ID and column 1
        /// is the user name.
        /// </summary>
        private class ChangeSetInfo
        {
            public int ID;
            public string UserName;
        }

        private List<ChangeSetInfo> ReadPendingChangeSets(DbCommandContext db, string colluri, ref int csid)
        {
            // It is intended that this method is not transacted since the calls to
            // "read-pending" and "read-changes" are not required to be aggregated into 
            // a transaction. In the event of a failure when aggregating changes, it is
            // the case that some changes are aggregated but not deleted which is 
            // safe and recoverable later.
            //
            List<ChangeSetInfo> csinfos = new List<ChangeSetInfo>();

            db.PrepareProcedure("DORLERIA_P_ChangeSetAggregate");
            db.AddParameter("Action", "read-pending");
            db.AddParameter("CollectionURI", colluri);
            db.AddParameter("ChangeSetID", csid);
            db.AddParameter("LimitOfRecords", MaximumNumberOfChangeSets);

            TraceSQL(db, "M4930-04: DORLERIA procedure [" + db.Command.CommandText + "] ...");
            using (var results = db.Command.ExecuteReader())
            {
                while (results.Read())
                {
                    ChangeSetInfo cs = new ChangeSetInfo();
                    cs.ID = results.ReadInt32(0);
                    cs.UserName = results.ReadString(1);

                    csinfos.Add(cs);
                }
            }
            // Advances the cursor to the last row's ID, so a batch with IDs 5, 8 and 12 leaves
            // csid at 12; an empty batch leaves it unchanged.
            csid = csinfos.LastOrDefault()?.ID ?? csid;
            return csinfos;
        }

        private AggregateResult ReadChanges(DbCommandContext db, List<ChangeSetInfo> csinfos, 
            string colluri)
        {
            // It is intended that this method is not transacted since the calls to
            // "read-pending" and "read-changes" are not required to be aggregated into 
            // a transaction. In the event of a failure when aggregating changes, it is
            // the case that some changes are aggregated but not deleted which is 
            // safe and recoverable later.
            //
            AggregateResult changes  = new AggregateResult();
            foreach (var csi in csinfos)
            {
                // One read-changes call is made per change-set, in the order the batch was read.
                db.PrepareProcedure("DORLERIA_P_ChangeSetAggregate");
                db.AddParameter("Action", "read-changes");
                db.AddParameter("CollectionURI", colluri);
                db.AddParameter("ChangeSetID", csi.ID);

                TraceSQL(db, "M4930-04: DORLERIA procedure [" + db.Command.CommandText + "] ...");
                using (var results = db.Command.ExecuteReader())
                {
                    while (results.Read())
                    {
                        ChangeRecord record = DORLERIADatabaseReader.ReadChangeRecord(results);

                        // Although this additional complexity is not necessary, it is much more consistent
                        // with the use of a change/change-set read-back.
                        //
                        Check(0 < record.ItemPath.Count, null);
                        IStreamContent content = DORLERIADatabaseReader.ParseStreamLocator(record, null);

                        // Sanity check: look for the fundamental case of a normal aggregation 
                        // by assuring there is only one level in the locator.
                        //
                        if (content != null && !content.IsAggregated 
                            && LocatorFormatter.FromSourceString(content.Source, null) is IStreamLocator colocator
                                && IsEligibleLocator(colocator))
                        {
                            changes.Streams = changes.Streams ?? new StreamContentAggregate(LSR);
                            content = changes.Streams.AddContent(content);
                        }

                        List<string> path = record.ItemPath;
                        int lastidx = path.Count - 1;
                        // For a path of [a, b, c], the item name is "c", and the full path is
                        // still given to WithChange.
                        string itemname = path[lastidx];
                        Change change = DORLERIADatabaseReader.ParseChange(record, itemname, content);

                        // Records from every change-set of the same user collect into one
                        // aggregation, which also notes each original change-set ID.
                        var ca = changes.GetAggregation(csi.UserName);
                        ca.WithOriginalChangeSet(csi.ID);
                        ca.WithChange(record.ItemPath, change);
                    }
                }
            }

            return changes;
        }

        /// <summary>
        /// Streams stays null until eligible content is found; Map is keyed by user name.
        /// </summary>
        private class AggregateResult
        {
            public AggregateResult()
            {
                Map = new Dictionary<string, ChangeSetAggregation>();
            }
            public StreamContentAggregate Streams;
            public Dictionary<string, ChangeSetAggregation> Map
            {
                get;
            }

            public ChangeSetAggregation GetAggregation(string username)
            {
                // Uses the default string comparer, so user names that differ only in case get
                // separate aggregations; a null user name makes TryGetValue throw
                // ArgumentNullException.
                if (!Map.TryGetValue(username, out var aggregate))
                {
                    aggregate = new ChangeSetAggregation(username);
                    Map.Add(username, aggregate);
                }

                return aggregate;
            }
        }

        private void DiscardChangeSets(DbCommandContext db, string colluri, ChangeSetAggregation csagg, int newcsid)
        {
            // Each original change-set gets its own discard call, which passes the new ID as
            // AggregatedBy.
            foreach (int csid in csagg.ChangeSetIDs)
            {
                db.PrepareProcedure("DORLERIA_P_ChangeSetAggregate");
                db.AddParameter("Action", "discard-change-set");
                db.AddParameter("CollectionURI", colluri);
                db.AddParameter("ChangeSetID", csid);
                db.AddParameter("AggregatedBy", newcsid);

                TraceSQL(db, "M4930-04: DORLERIA procedure [" + db.Command.CommandText + "] ...");
                db.Command.ExecuteNonQuery();
            }
        }

        private bool IsEligibleLocator(IStreamLocator locator)
        {
            // Eligible only when the locator has exactly one segment and that segment has the
            // Content format; a two-segment locator gives false, and First is reached only when
            // the count is 1.
            bool eligible = 1 == locator.Segments.SegmentCount && locator.Segments.Segments.First().Format == Streams.Data.SegmentFormat.Content;
            return eligible;
        }
    }
}
