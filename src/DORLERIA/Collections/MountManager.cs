/*
 * Keeps a persistent table of collection mounts. Each collection URI gets one MountEntry state
 * machine, and MountManager owns the dictionary of these entries and the data set rows they are
 * stored in. Entries are filled from stored rows when the data set loads, from registrations, and
 * from reports by collection hosts and mount results, and these updates arrive as queued events
 * that are handled in order. When an entry enters Mounted or NotMounted, it queues a modification
 * event on the manager. The manager writes the entry into its row and queues a save, or holds the
 * event until the manager reaches Ready. Reads, registrations and deletions are also queued
 * events, and each one is answered through a task.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using DORLERIA.Collections.Data;
using DORLERIA.Collections;
using DORLERIA.Diagnostics;
using DORLERIA.FileSystems;
using DORLERIA.Interfaces;
using DORLERIA.Serialization;
using Common;
using Common.Collections;
using Common.Stateful;

namespace DORLERIA.Collections
{
    /// <summary>
    /// Tracks the mount state of a single collection: normalizes its mount path, keeps its repositories
    /// and manifest data, and reports changes to the mount manager.
    /// </summary>
    class MountEntry : StatefulObject
    {
        /// <summary>
        /// State entered once a record or an unready collection report has been applied, and the
        /// state that leaves Initial.
        /// </summary>
        class NotMounted : StateBase
        {
            public NotMounted()
            {
            }
        }

        class Mounting : StateBase
        {
            public Mounting()
            {
            }
        }

        class Mounted : StateBase
        {
            public Mounted()
            {
            }
        }

        /// <summary>
        /// Entered when a mount result carries an error; Error exposes that exception until another
        /// state replaces it.
        /// </summary>
        class Failed : StateBase
        {
            public Exception Error { get; }

            public Failed(Exception error)
            {
                Error = error;
            }
        }

        /// <summary>
        /// Queued events; the int result type only carries completion, since each handler completes
        /// with just an exception or null.
        /// </summary>
        class ApplyRecordEvent: WaitableEventTaskBase<DataRow, int>
        {
            public ApplyRecordEvent(DataRow parameters): base(parameters)
            {
            }
        }

        class ReportCollectionEvent: WaitableEventTaskBase<ICollectionManagerEntry, int>
        {
            public ReportCollectionEvent(ICollectionManagerEntry parameters): base(parameters)
            {
            }
        }

        class ReportMountResultEvent: WaitableEventTaskBase<MountTableResult, int>
        {
            public ReportMountResultEvent(MountTableResult parameters): base(parameters)
            {
            }
        }

        public string CollectionURI { get; }
        
        public string DisplayName { get; private set; }
        
        public string Description { get; private set; }

        /// <summary>
        /// Null in every state except Failed.
        /// </summary>
        public Exception Error => (State as Failed)?.Error;
        
        public DateTime FirstMounted { get; private set; }

        public DateTime LastMounted { get; private set; }

        public int ID { get; }
        
        public string MountPath { get; set; }

        public MountManager Manager { get; }

        public string ManifestKind { get; private set; }
        
        public MountMode MountMode { get; private set; }

        /// <summary>
        /// Derived from the current state object on each read, so it is never stored separately.
        /// </summary>
        public MountState MountState => GetMountState();

        public DateTime PublicationDate { get; private set; }
        
        public OrderedSet<string> Repositories { get; }

        /// <summary>
        /// The handlers are registered here, so queued events are only processed by this entry's
        /// own state machine, one at a time.
        /// </summary>
        public MountEntry(MountManager manager, string colluri)
        {
            Manager = manager;
            CollectionURI = colluri;
            Repositories = new OrderedSet<string>();
            ID = ObjectIDFactory.Allocate();
            AddHandler<ApplyRecordEvent>(ProcessApplyRecord);
            AddHandler<ReportCollectionEvent>(ProcessCollectionReport);
            AddHandler<ReportMountResultEvent>(ProcessReportMountResult);
        }

        protected bool Verbose => ClassTrace.IsTraceEnabled(typeof(DORLERIAMountVerboseTraceFlag));

        public override string ToString() => GetType().Name + "(" + ID.ToString() + ")";

        /// <summary>
        /// Throws ApplicationException with the given message, or a generic one, when the condition
        /// is false.
        /// </summary>
        protected void Check(bool condition, string message = null)
        {
            if (!condition) throw new ApplicationException(message ?? "M4940-04: mount entry check.");
        }

        /// <summary>
        /// Runs on every state change, including Mounted to Mounted, which refreshes LastMounted
        /// each time.
        /// </summary>
        protected override void OnEnterState(StateBase snew)
        {
            base.OnEnterState(snew);

            if (snew is Mounted) LastMounted = DateTime.UtcNow;
            // Both states queue a modification event on the manager, which writes this entry back
            // to its table row; Failed and Mounting do not.
            if (snew is Mounted || snew is NotMounted) Manager.SetEntryModified(this);
        }

        /// <summary>
        /// Handles a stored or registered row and is only accepted while the entry is still in its
        /// initial state.
        /// </summary>
        void ProcessApplyRecord(ApplyRecordEvent e)
        {
            Exception error = null;
            var row = e.Parameters;

            try
            {
                if (State is Initial)
                {
                    // These columns are cast directly, so a null value there raises an exception
                    // and fails the request.
                    MountPath = NormalizeMountPath((string)row[nameof(MountPath)]);
                    // A stored value such as "a;b" adds two repositories; an empty column (a
                    // collection without repository) adds none.
                    Repositories.AddRange(((string)row[nameof(Repositories)]).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
                    MountMode = (MountMode)row[nameof(MountMode)];
                    // The remaining columns go through ReadColumnValue, so a DBNull value becomes
                    // null or DateTime's default instead of throwing.
                    DisplayName = ReadColumnValue<string>(row, nameof(DisplayName));
                    Description = ReadColumnValue<string>(row, nameof(Description));
                    ManifestKind = ReadColumnValue<string>(row, nameof(ManifestKind));
                    PublicationDate = ReadColumnValue<DateTime>(row, nameof(PublicationDate));
                    FirstMounted = ReadColumnValue<DateTime>(row, nameof(FirstMounted));
                    // Entering NotMounted queues the write-back, which is how a registered record
                    // reaches the data set.
                    SetState(new NotMounted());
                }
                else throw new InvalidOperationException("E4933-10: cannot apply record in state [" + State?.ToString() + "].");
            }
            catch (Exception ex)
            {
                Warning(true, "W4935-03: apply record failed: " + ex.Message, ex);
                error = ex;
            }
            // Failures are returned through the waiting task as well as logged.
            e.Complete(error);
        }

        /// <summary>
        /// Applies the live state of a collection host, so its values replace whatever the stored
        /// record held.
        /// </summary>
        void ProcessCollectionReport(ReportCollectionEvent e)
        {
            Exception error = null;
            var ci = e.Parameters as ICollectionManagerEntry;

            try
            {
                Trace(Verbose, LogSeverity.highlight, "R4935-06: MM collection " + ci.CollectionURI.Quote() + " " + (ci.IsReady ? "mounted" : "unmounted") + " ...");
                // The mount path always follows the host's file name, even when the collection is
                // not ready.
                MountPath = NormalizeMountPath(ci.FileName);
                MountMode = GetMountMode(ci);

                // Repositories and manifest data are only refreshed from a ready collection, and a
                // null replication or manifest leaves the earlier values in place.
                if (ci.IsReady)
                {
                    var replication = ci.Replication;
                    if (replication != null)
                    {
                        // Cleared before refilling so the list mirrors the current repository
                        // bindings instead of growing with each report.
                        Repositories.Clear();
                        Repositories.AddRange(replication.RepositoryBindings.Select(r => r.Location));
                    }
                    var manifest = ci.Manifest;
                    if (manifest != null)
                    {
                        DisplayName = manifest.DisplayName;
                        ManifestKind = manifest.Template.ToString();
                        Description = manifest.Description;
                    }
                    SetState(new Mounted());
                }
                else SetState(new NotMounted());
            }
            catch (Exception ex)
            {
                // The pruned exception is both logged and handed to the waiting task.
                error = ex.PruneToSignificant();
                Warning(true, "W4934-06: report processing error: " + error.Message, error);
            }
            e.Complete(error);
        }

        /// <summary>
        /// Applies one mount result and completes without an error, whatever state it chooses.
        /// </summary>
        void ProcessReportMountResult(ReportMountResultEvent e)
        {
            var result = e.Parameters;

            // A result for a different collection URI throws here, before any state change.
            Check(CollectionURI == result.CollectionURI);

            Trace(Verbose, LogSeverity.pimp, "M4940-03: MM collection " + result.CollectionURI + " mount result:", ObjectDebugFormatter.ToDebugString(e.Parameters));

            // A result with no error and no mount path falls through both branches and leaves the
            // state unchanged.
            if (result.Error is null && result.MountPath is string mountpath)
            {
                mountpath = NormalizeMountPath(mountpath);
                if (mountpath != MountPath)
                {
                    MountPath = mountpath;
                }
                SetState(new Mounted());
            }
            else if (result.Error is Exception ex)
            {
                // Replaces the state with Failed even when the entry was mounted.
                SetState(new Failed(ex));
            }
            e.Complete((Exception)null);
        }

        /// <summary>
        /// The three public entry points only queue events, and the returned task finishes when the
        /// handler calls Complete.
        /// </summary>
        public Task ApplyTableRecord(DataRow row)
        {
            return QueueEvent(new ApplyRecordEvent(row)).Task;
        }

        public Task Report(ICollectionManagerEntry centry)
        {
            return QueueEvent(new ReportCollectionEvent(centry)).Task;
        }

        public Task Report(MountTableResult result)
        {
            return QueueEvent(new ReportMountResultEvent(result)).Task;
        }

        /// <summary>
        /// Normalizing on every write and comparison lets paths that parse to the same segments
        /// compare equal.
        /// </summary>
        public static string NormalizeMountPath(string argument)
        {
            return PathBuilder.Parse(argument).ToRootedPath();
        }

        /// <summary>
        /// The Initial state, or any state not listed, maps to Unspecified.
        /// </summary>
        MountState GetMountState()
        {
            return
                State is NotMounted ? MountState.NotMounted :
                State is Mounting ? MountState.Mounting :
                State is Mounted ? MountState.Mounted :
                State is Failed ? MountState.Failed :
                MountState.Unspecified;
        }

        /// <summary>
        /// Pending deletion takes precedence over persistence; for example, a persistent collection
        /// that is pending deletion is Disabled, not Automatic.
        /// </summary>
        MountMode GetMountMode(ICollectionManagerEntry centry)
        {
            return
                centry.IsDeletePending ? MountMode.Disabled :
                centry.IsPersistent ? MountMode.Automatic :
                MountMode.OnDemand;
        }

        /// <summary>
        /// Returns default(T) when the column holds DBNull or a value of another type, for example
        /// null for a string column or DateTime's default for a date column.
        /// </summary>
        T ReadColumnValue<T>(DataRow row, string colname)
        {
            return
                row[colname] is T value ? value :
                default(T);
        }
    }

    /// <summary>
    /// Keeps the mount records of the collections and persists them in a data set.
    /// </summary>
    public class MountManager: DataSetMapper<MountManagerDataSet>, IMountManager
    {
        class ReadRecordsEvent : WaitableEventTaskBase<MountTableQuery, MountTableRecord[]>
        {
            public ReadRecordsEvent(MountTableQuery parameters) : base(parameters)
            {
            }
        }

        class RegisterEvent : WaitableEventTaskBase<MountTableRecord, MountTableResult>
        {
            public RegisterEvent(MountTableRecord parameters)
                : base(parameters)
            {
            }
        }

        class DeleteEvent : WaitableEventTaskBase<string, MountTableResult>
        {
            public DeleteEvent(string parameters)
                : base(parameters)
            {
            }
        }

        /// <summary>
        /// Carries the entry that changed; no parameters are needed because the handler reads the
        /// entry's current properties.
        /// </summary>
        class MountEntryModifiedEvent : WaitableEventTaskBase<int>
        {
            public MountEntry Entry { get; }

            public MountEntryModifiedEvent(MountEntry mentry)
            {
                Entry = mentry;
            }
        }

        /// <summary>
        /// Entries by collection URI; locked on every access because Report and GetEntry run on
        /// caller threads, outside the event queue.
        /// </summary>
        readonly Dictionary<string, MountEntry> _entries;
        /// <summary>
        /// Modification events that arrived before the manager was Ready; they are requeued when
        /// Ready is entered.
        /// </summary>
        readonly WaitableEventQueue<MountEntryModifiedEvent> _pendingmodifications;

        public override IFileAccessor Accessor { get; }

        public int ID { get; }

        public MountManager(IFileAccessor accessor)
        {
            Accessor = accessor ?? throw new ArgumentNullException(nameof(accessor));
            ID = ObjectNumberFactory.GetNextID();
            _entries = new Dictionary<string, MountEntry>();
            _pendingmodifications = new WaitableEventQueue<MountEntryModifiedEvent>();
            // Reads, registrations and deletions run once the data set is loaded; Save events are
            // handled by the base class.
            AddHandler<ReadRecordsEvent>(e => ProcessUserRequest(e, ReadRecords));
            AddHandler<RegisterEvent>(e => ProcessUserRequest(e, RegisterRecord));
            AddHandler<DeleteEvent>(e => ProcessUserRequest(e, DeleteRecord));
            // Modification events bypass ProcessUserRequest and decide themselves whether to wait
            // for Ready.
            AddHandler<MountEntryModifiedEvent>(ProcessMountEntryModified);
        }

        protected bool Verbose => ClassTrace.IsTraceEnabled(typeof(DORLERIAMountVerboseTraceFlag));

        public override string ToString() => GetType().Name + "(" + ID.ToString() + ")";

        /// <summary>
        /// Event tracing is on if the base class enables it or the mount manager's own trace flag
        /// is set.
        /// </summary>
        protected override bool ShowEvents => base.ShowEvents || ClassTrace.IsTraceEnabled(typeof(DORLERIAMountManagerEventsTraceFlag));

        protected override MountManagerDataSet CreateDataSet()
        {
            return new MountManagerDataSet();
        }

        /// <summary>
        /// A null query becomes a default query, and the matching is done in ReadRecords.
        /// </summary>
        public Task<MountTableRecord[]> ReadMountRecords(MountTableQuery query=null)
        {
            query = query ?? new MountTableQuery();
            return QueueEvent(new ReadRecordsEvent(query)).Task; 
        }

        public Task Register(MountTableRecord record)
        {
            return QueueEvent(new RegisterEvent(record)).Task;
        }

        /// <summary>
        /// Results for URIs that have no entry are ignored, and the entry tasks are not awaited, so
        /// the returned task is already complete.
        /// </summary>
        public Task Report(MountTableResult[] results)
        {
            foreach (var r in results)
            {
                if (GetEntry(r.CollectionURI, false) is MountEntry mentry)
                {
                    mentry.Report(r);
                }
            }
            return Task.FromResult(0);
        }

        public Task Delete(string collectionuri)
        {
            return QueueEvent(new DeleteEvent(collectionuri)).Task;
        }

        /// <summary>
        /// The host must also implement ICollectionManagerEntry, or the cast throws.
        /// </summary>
        public Task Report(ICollectionHost colhost)
        {
            var ce = (ICollectionManagerEntry)colhost;
            Task task;

            // Inventory and hidden collections get no entry, and their report completes at once.
            if (ShouldTrackEntry(ce))
            {
                task = GetEntry(ce.CollectionURI, true).Report(ce);
            }
            else
            {
                task = Task.FromResult(0);
            }
            return task;
        }

        public Task Save() => QueueEvent(new SaveEvent()).Task;

        /// <summary>
        /// Only queues the event, so it can be called from an entry's own state handler without
        /// waiting on the manager.
        /// </summary>
        internal void SetEntryModified(MountEntry mentry)
        {
            QueueEvent(new MountEntryModifiedEvent(mentry));
        }

        protected override void OnEnterState(StateBase snew)
        {
            base.OnEnterState(snew);

            if (snew is Ready)
            {
                // Events parked while the manager was not ready are queued again now, so their
                // writes reach the loaded data set.
                _pendingmodifications.Requeue(e => QueueEvent(e));
            }
        }

        void ProcessMountEntryModified(MountEntryModifiedEvent e)
        {
            MountEntry mentry = e.Entry;
            try
            {
                // Row writes need the loaded data set, so before Ready the event is parked instead
                // of dropped.
                if (State is Ready)
                {
                    OnMountEntryModified(e.Entry);
                }
                else
                {
                    _pendingmodifications.Enqueue(e);
                }
            }
            catch (Exception ex)
            {
                Warning(true, "W4934-03: mount entry modification error: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Runs when the stored table is loaded and creates or reuses one entry per row.
        /// </summary>
        protected override void OnDataSetLoaded()
        {
            Trace(Verbose, "M4935-04: processing " + DS.Mount.Rows.Count.ToString() + " record(s) ...");

            foreach (DataRow row in DS.Mount.Rows)
            {
                var colluri = (string)row[nameof(MountTableRecord.CollectionURI)];
                var mentry = GetEntry(colluri, true);
                // Not awaited; each entry applies its row on its own queue and then queues its
                // write-back.
                mentry.ApplyTableRecord(row);
            }
        }

        /// <summary>
        /// Merges the entry's current values into its row and saves only when at least one field
        /// changed.
        /// </summary>
        private void OnMountEntryModified(MountEntry mentry)
        {
            bool inserted = false;
            bool modified = false;
            var colluri = mentry.CollectionURI;
            // Find looks the row up by the table's primary key, which here is the collection URI.
            var row = DS.Mount.Rows.Find(colluri);

            // A missing row is created and counts as modified, so a new entry is always saved
            // once.
            if (row is null)
            {
                row = DS.Mount.NewRow();
                row[nameof(MountTableRecord.CollectionURI)] = colluri;
                inserted = true;
                modified = true;
            }
            row.BeginEdit();
            // Using |= evaluates every WriteField call, so all fields are written even after one
            // has already reported a change.
            modified |= WriteField(row, nameof(MountTableRecord.MountPath), mentry.MountPath);
            modified |= WriteField(row, nameof(MountTableRecord.MountMode), mentry.MountMode);
            modified |= WriteField(row, nameof(MountTableRecord.DisplayName), mentry.DisplayName);
            modified |= WriteField(row, nameof(MountTableRecord.Description), mentry.Description);
            modified |= WriteField(row, "PublicationDate", mentry.PublicationDate);
            modified |= WriteField(row, nameof(MountTableRecord.ManifestKind), mentry.ManifestKind);
            // FirstMounted is only set while the column is still null and the entry has been
            // mounted at least once, so the first mount time is kept for good.
            if (row.IsNull(nameof(MountTableRecord.FirstMounted)) && default(DateTime) != mentry.LastMounted)
            {
                modified |= WriteField(row, nameof(MountTableRecord.FirstMounted), mentry.LastMounted);
            }
            // Joined with ";", for example two repositories a and b give "a;b", which
            // ProcessApplyRecord splits back into two.
            modified |= WriteField(row, nameof(MountTableRecord.Repositories), mentry.Repositories.ToSeparatorList(";"));
            row.EndEdit();

            if (inserted)
            {
                DS.Mount.Rows.Add(row);
            }
            // When nothing changed, no save is queued and no notification is raised.
            if (modified)
            {
                // Accepting the changes marks the table unchanged again, and the queued
                // DataSetModifiedEvent is left to the base class to persist.
                DS.Mount.AcceptChanges();
                QueueEvent(new DataSetModifiedEvent());
                DORLERIA.Notifications.NotificationDispatcher.Raise(
                    "chat:notification:mount-table-changed", colluri, null);
            }
        }

        /// <summary>
        /// The true return is handed back to ProcessUserRequest after the result is set.
        /// </summary>
        private bool ReadRecords(ReadRecordsEvent e)
        {
            lock (_entries)
            {
                // The matching entries are converted under the lock, so the records are a snapshot
                // taken at that moment.
                e.Result = _entries.Values.Where(r => MatchQuery(r, e.Parameters)).Select(r => ConvertEntry(r)).ToArray();
            }
            return true;
        }

        private bool RegisterRecord(RegisterEvent e)
        {
            // The record is applied as a stored row is at load, to a fresh entry that then writes
            // it to the table; it replaces the collection's earlier entry.
            var record = e.Parameters;
            // The row is built from the table's schema but never added to it; the entry's
            // write-back inserts it.
            var row = DS.Mount.NewRow();
            row[nameof(MountTableRecord.CollectionURI)] = record.CollectionURI;
            row[nameof(MountTableRecord.MountPath)] = record.MountPath;
            row[nameof(MountTableRecord.Repositories)] = (record.Repositories ?? new List<string>()).ToSeparatorList(";");
            row[nameof(MountTableRecord.MountMode)] = record.MountMode;
            row[nameof(MountTableRecord.DisplayName)] = record.DisplayName;
            row[nameof(MountTableRecord.Description)] = record.Description;
            row[nameof(MountTableRecord.ManifestKind)] = record.ManifestKind;
            // A default time is left null, so the first mount still records its time.
            row[nameof(MountTableRecord.FirstMounted)] = default(DateTime) != record.FirstMounted ? (object)record.FirstMounted : DBNull.Value;
            // A fresh entry is used, so the earlier entry's state and values are discarded rather
            // than merged.
            var mentry = new MountEntry(this, record.CollectionURI);
            // A fresh entry is idle, so the record is applied before this returns; a bad record
            // fails the request.
            mentry.ApplyTableRecord(row).Wait();
            lock (_entries)
            {
                // Stored only after the record has been applied, so a failing record leaves the
                // earlier entry in place.
                _entries[record.CollectionURI] = mentry;
            }
            // Reports the normalized mount path that the entry now holds.
            e.Result = new MountTableResult() { CollectionURI = record.CollectionURI, MountPath = mentry.MountPath };
            return true;
        }

        /// <summary>
        /// Deleting an unknown URI still succeeds and returns a result with only the URI set.
        /// </summary>
        private bool DeleteRecord(DeleteEvent e)
        {
            var colluri = e.Parameters;
            lock (_entries)
            {
                _entries.Remove(colluri);
            }
            // The save and notification only happen when a stored row existed.
            if (DS.Mount.Rows.Find(colluri) is DataRow row)
            {
                DS.Mount.Rows.Remove(row);
                DS.Mount.AcceptChanges();
                QueueEvent(new DataSetModifiedEvent());
                DORLERIA.Notifications.NotificationDispatcher.Raise(
                    "chat:notification:mount-table-changed", colluri, null);
            }
            e.Result = new MountTableResult() { CollectionURI = colluri };
            return true;
        }

        /// <summary>
        /// Copies an entry into a record for readers; the repository list is copied, so callers
        /// cannot change the entry through it.
        /// </summary>
        private MountTableRecord ConvertEntry(MountEntry mentry)
        {
            return new MountTableRecord()
            {
                CollectionURI = mentry.CollectionURI,
                Repositories = mentry.Repositories?.ToList(),
                MountState = mentry.MountState,
                MountPath = mentry.MountPath,
                MountMode = mentry.MountMode,
                FirstMounted = mentry.FirstMounted,
                ManifestKind = mentry.ManifestKind,
                DisplayName = mentry.DisplayName,
                Description = mentry.Description,
            };
        }

        /// <summary>
        /// Returns null for an unknown URI unless createif is set, in which case a new entry is
        /// added under the lock.
        /// </summary>
        MountEntry GetEntry(string colluri, bool createif)
        {
            MountEntry mentry;

            lock (_entries)
            {
                if (!_entries.TryGetValue(colluri, out mentry) && createif)
                {
                    mentry = new MountEntry(this, colluri);
                    _entries.Add(colluri, mentry);
                    Trace(Verbose, "M4933-12: collection " + colluri.Quote() + " -> [" + mentry?.ToString() + "] registered.");
                }
            }
            return mentry;
        }

        /// <summary>
        /// Only collections that are neither inventory nor hidden are tracked.
        /// </summary>
        bool ShouldTrackEntry(ICollectionManagerEntry entry)
        {
            return !entry.IsInventory && !entry.IsHidden;
        }

        /// <summary>
        /// Every criterion that is set must match, and unset criteria are ignored, so an empty
        /// query matches every entry.
        /// </summary>
        bool MatchQuery(MountEntry r, MountTableQuery q)
        {
            bool match = true;

            if (q.AutoMountOnly)
            {
                match = match && r.MountMode == MountMode.Automatic;
            }
            if (q.CollectionURI is string colluri)
            {
                match = match && r.CollectionURI == colluri;
            }
            if (q.MountPath is string mountpath)
            {
                // The query path is normalized the same way as stored mount paths before they are
                // compared.
                mountpath = MountEntry.NormalizeMountPath(mountpath);
                match = match && r.MountPath == mountpath;
            }
            return match;
        }
    }
}
