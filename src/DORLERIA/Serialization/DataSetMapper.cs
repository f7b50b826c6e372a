/*
 * Keeps a DataSet that is read from and written back as XML through Accessor, driven by a state
 * machine fed by queued events: the first user request moves Initial to Loading, then Validating,
 * then Ready. Load, save and merge work report back only by queuing events, whose handlers pick
 * the next state. Modifications arm an auto-save timer that leads from Ready to Saving; a file
 * change notice leads Ready to Synchronizing, which merges the file in and returns to the same
 * Ready. Requests arriving while Loading or Saving are held and replayed on entering Ready, or
 * failed on error or disposal.
 */
using DORLERIA.Interfaces;
using Common;
using Common.Stateful;
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace DORLERIA.Serialization
{
    using DORLERIA.Diagnostics;

    /// <summary>
    /// Derived classes supply Accessor and CreateDataSet, route their requests through
    /// ProcessUserRequest and call SetDataSetModified after changing the data.
    /// </summary>
    public abstract class DataSetMapper<D> : StatefulObject
        where D : DataSet
    {
        public DataSetMapper()
        {
            _pending = new WaitableEventQueue<WaitableEvent>();
            _disposers = new WaitableEventQueue<DisposeEvent>();
            _savewaiters = new WaitableEventQueue<SaveEvent>();
            Scheduler = new TimerScheduler();
            // Most handlers below check the current state themselves and report the event as
            // unhandled when it does not apply there.
            AddHandler((LoadCompleteEvent e) => ProcessLoadComplete(e));
            AddHandler((DataSetModifiedEvent e) => ProcessDataSetModified(e));
            AddHandler((SaveCompletedEvent e) => ProcessSaveComplete(e));
            AddHandler((FileModifiedEvent e) => ProcessFileModified(e));
            AddHandler((SynchronizeCompleteEvent e) => ProcessSynchronizeComplete(e));
            AddHandler((ValidatedEvent e) => ProcessValidated(e));
            AddHandler((DisposedEvent e) => ProcessDisposed(e));
            AddHandler((DisposeEvent e) => ProcessDispose(e));
            AddHandler((ErrorEvent e) => ProcessError(e));
            AddHandler((SaveEvent e) => ProcessSave(e));
        }

        /// <summary>
        /// Read afresh on each use: load, save and synchronization open and close it every time,
        /// and Dispose removes the FileModified handler through it, so it should return the same
        /// accessor on every call.
        /// </summary>
        public abstract IFileAccessor Accessor { get; }

        /// <summary>
        /// Delay before the queued auto-save; it runs from the first modification unless
        /// AutoExtendTimeout is true.
        /// </summary>
        protected const double AutoSaveTimeout = 3.0;

        /// <summary>
        /// Set by Dispose before its DisposeEvent is queued, so a save running when Dispose is
        /// called ends in Disposing instead of Ready.
        /// </summary>
        protected bool WasDisposed;

        protected TimerScheduler Scheduler { get; }

        /// <summary>
        /// When false, only the first modification in a Ready arms the timer, so the save fires
        /// AutoSaveTimeout after the first change; when true, every modification calls SetTimeout
        /// again under the same key.
        /// </summary>
        protected virtual bool AutoExtendTimeout => false;

        protected class Loading : StateBase
        {
            public Loading() : base() { }
        }

        protected class Validating : StateBase, IStateWithDataSet
        {
            public D DataSet { get; }
            public Validating(D ds)
            {
                this.DataSet = ds;
            }
        }

        protected class Ready : StateBase, IStateWithDataSet
        {
            /// <summary>
            /// A fresh Ready starts false, so only a Ready re-entered after synchronizing can
            /// arrive already modified.
            /// </summary>
            public bool WasModified { get; set; }
            public D DataSet { get; }
            public Ready(D ds) : base()
            {
                this.DataSet = ds;
            }
        }

        /// <summary>
        /// Takes only the Ready's dataset, so the Ready entered after the save is a new one with
        /// WasModified false.
        /// </summary>
        protected class Saving : StateBase, IStateWithDataSet
        {
            public bool IsDisposing { get; }
            public D DataSet { get; }
            public Saving(Ready previous, bool disposing) : base()
            {
                this.DataSet = previous.DataSet;
                this.IsDisposing = disposing;
            }
        }
        
        /// <summary>
        /// Keeps the Ready instance itself so the mapper can return to it, with its WasModified
        /// flag intact, once merging ends.
        /// </summary>
        protected class Synchronizing : StateBase, IStateWithDataSet
        {
            public Ready Previous { get; }
            public D DataSet => this.Previous.DataSet;
            public Synchronizing(Ready ready) : base()
            {
                this.Previous = ready;
            }
        }
        
        protected class Failed : StateBase
        {
            public Exception Error { get; }
            public Failed(Exception error) : base()
            {
                this.Error = error;
            }
        }

        protected class Disposing : StateBase
        {
            public Disposing() : base() { }
        }

        protected interface IStateWithDataSet
        {
            D DataSet { get; }
        }

        protected class LoadCompleteEvent : EventBase
        {
            public D DS { get; }
            public LoadCompleteEvent(D ds) : base()
            {
                this.DS = ds;
            }
        }
        
        protected class ValidatedEvent : EventBase
        {
            public ValidatedEvent() : base() { }
        }

        protected class DataSetModifiedEvent : EventBase
        {
            public DataSetModifiedEvent() : base() { }
        }

        protected class FileModifiedEvent : EventBase
        {
            public FileModifiedEvent() : base() { }
        }

        protected class ErrorEvent : EventBase
        {
            public Exception Error { get; }
            public ErrorEvent(Exception error) : base()
            {
                this.Error = error;
            }
        }

        /// <summary>
        /// Waitable so a caller can await the save's outcome; the auto-save timer queues one that
        /// nobody waits on.
        /// </summary>
        protected class SaveEvent : WaitableEventTaskBase<int>
        {
            public SaveEvent() : base() { }
        }

        protected class SaveCompletedEvent : EventBase
        {
            public SaveCompletedEvent() : base() { }
        }

        protected class SynchronizeCompleteEvent : EventBase
        {
            public SynchronizeCompleteEvent() : base() { }
        }

        /// <summary>
        /// Dispose queues one and blocks on it; it is released by CancelPending without error, or
        /// at once when the mapper is already Final.
        /// </summary>
        protected class DisposeEvent : WaitableEventTaskBase<int>
        {
            public DisposeEvent() : base() { }
        }

        protected class DisposedEvent : EventBase
        {
            public DisposedEvent() : base() { }
        }

        /// <summary>
        /// Non-null only in Validating, Ready, Saving and Synchronizing, the states carrying a
        /// dataset; Initial, Loading, Failed, Disposing and Final give null.
        /// </summary>
        public D DS => (this.State as IStateWithDataSet)?.DataSet;

        /// <summary>
        /// User requests that arrive while Loading or Saving, replayed on entering Ready or failed
        /// by CancelPending.
        /// </summary>
        private readonly WaitableEventQueue<WaitableEvent> _pending;
        /// <summary>
        /// Callers of SaveEvent, all completed when Saving is left.
        /// </summary>
        private readonly WaitableEventQueue<SaveEvent> _savewaiters;
        /// <summary>
        /// Callers of Dispose, released by CancelPending without error.
        /// </summary>
        private readonly WaitableEventQueue<DisposeEvent> _disposers;

        protected virtual bool ShowSummary =>
            ClassTrace.IsTraceEnabled(typeof(DataSetMapperSummaryTraceFlag));

        protected override bool ShowEvents =>
            ClassTrace.IsTraceEnabled(typeof(DataSetMapperEventsTraceFlag));

        protected virtual bool ShowModifications =>
            ClassTrace.IsTraceEnabled(typeof(DataSetMapperModificationsTraceFlag));

        /// <summary>
        /// Always true, but TraceTableDiff, which reads it, is only called when ShowSummary is on.
        /// </summary>
        protected virtual bool ShowMergeChanges =>
            true;

        /// <summary>
        /// Logs one line per table with its name left-aligned in 30 characters and its row count;
        /// nothing is built unless ShowSummary is on.
        /// </summary>
        protected void TraceSummary(string tag, string label, D ds)
        {
            if (this.ShowSummary)
            {
                this.Trace(true, LogSeverity.network, tag + ": dataset "+ds.DataSetName.Quote(QuoteFormat.SingleQuoteEscapeDuplicate)+" " + label + " " + ds.Tables.Count + " table(s):", ds.Tables.OfType<DataTable>().Select((t) => $"- {t.TableName,-30} {t.Rows.Count}").ToSeparatorList("\n"));
            }
        }

        /// <summary>
        /// Unhooks file notices, then blocks the calling thread until the dispose request is
        /// released; the StatefulObject base dispose runs later, from ProcessDisposed on the way to
        /// Final.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            this.WasDisposed = true;
            this.Accessor?.Let((fa) =>
            {
                fa.FileModified -= this.OnAccessorFileModified;
            });
            // Wait returns once any modified data has been saved, or the save failed, and
            // Disposing, Failed or Final has been entered, since CancelPending releases _disposers
            // there.
            this.QueueEvent(new DisposeEvent()).Wait();
        }

        /// <summary>
        /// Must return a new, empty dataset; it is called for every load and for each
        /// synchronization, which reads the file into a separate instance.
        /// </summary>
        protected abstract D CreateDataSet();

        /// <summary>
        /// Runs while Validating on the loaded dataset; an exception here sends the mapper to
        /// Failed instead of Ready.
        /// </summary>
        protected virtual void OnDataSetLoaded()
        {}

        /// <summary>
        /// Accepts only a boxed int: a long 5L or a string "5" throws E4842-08 rather than
        /// converting; DBNull counts as missing, which throws E4842-09 unless optional is set, in
        /// which case defaultvalue is returned.
        /// </summary>
        protected int ReadFieldInt32(DataRow row, string key, bool optional = false, int defaultvalue = 0)
        {
            object value = row[key];
            if (value is int intvalue)
            {
                return intvalue;
            }
            else
            {
                if (value is DBNull)
                {
                    value = null;
                }
                if (value != null)
                {
                    throw new ArgumentException("E4842-08: field " + key.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " has type [" + value.GetType().Name + "], int expected.");
                }
                else if (!optional)
                {
                    throw new ArgumentException("E4842-09: field " + key.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " required.");
                }
                else
                {
                    return defaultvalue;
                }
            }
        }
        
        /// <summary>
        /// Writes only when the stored value is DBNull or differs, and returns whether it wrote; it
        /// does not queue DataSetModifiedEvent, so callers still need SetDataSetModified. Example:
        /// a column holding 5 and value 5 returns false without writing.
        /// </summary>
        protected bool WriteField<T>(DataRow row, string colname, T value)
        {
            object colval;
            bool modified = false;
            colval = row[colname];
            if (colval is DBNull || !this.AreFieldValuesEqual(colval, value))
            {
                // The trace reads the value back from the row, so it shows it as stored by the
                // column.
                row[colname] = value;
                this.Trace(this.ShowModifications, LogSeverity.highlight, "M4934-07: write (" + colname + ") := " + row[colname], new object[0]);
                modified = true;
            }
            return modified;
        }

        /// <summary>
        /// Byte arrays compare by content via ByteArrayComparer.CompareS, and argument must then
        /// also be a byte[] or the cast throws; other values use Equals, so a stored int 5 against
        /// a long 5L counts as unequal and WriteField rewrites it.
        /// </summary>
        protected bool AreFieldValuesEqual(object colval, object argument)
        {
            bool areequal = false;
            if (colval is byte[] bytearrayleft)
            {
                areequal = ByteArrayComparer.CompareS(bytearrayleft, (byte[])argument) == 0;
            }
            else
            {
                areequal = colval.Equals(argument);
            }
            return areequal;
        }

        /// <summary>
        /// The event is handled later; if the mapper is not Ready by then it is reported as
        /// unhandled and no auto-save is armed.
        /// </summary>
        protected void SetDataSetModified()
        {
            QueueEvent(new DataSetModifiedEvent());
        }

        /// <summary>
        /// Load, save and synchronization start as unawaited tasks and validation runs inline; all
        /// report back only by queuing events, which the handlers then act on.
        /// </summary>
        protected override void OnEnterState(StateBase snew)
        {
            base.OnEnterState(snew);
            if (snew is Loading)
            {
                LoadWork();
            }
            else if (this.State is Validating)
            {
                this.ValidateWork();
            }
            else if (this.State is Ready ready)
            {
                // Requests held while Loading or Saving are queued again as events, so they are
                // dispatched now that the dataset is available.
                _pending.Requeue((e) => QueueEvent(e));
                // True only when re-entering the Ready kept by Synchronizing; the timer cancelled
                // on leaving Ready is armed again so the unsaved change is still written.
                if (ready.WasModified)
                {
                    this.Scheduler.SetTimeout("auto-save", AutoSaveTimeout, () => QueueEvent(new SaveEvent()));
                }
            }
            else if (snew is Saving saving)
            {
                SaveWork(saving.DataSet);
            }
            else if (snew is Synchronizing synchronizing)
            {
                // SynchronizeWork catches its own errors and always queues
                // SynchronizeCompleteEvent, so nothing awaits this task.
                _ = SynchronizeWork(synchronizing.DataSet);
            }
            else if (this.State is Failed failed)
            {
                // The warning shows the pruned exception, while held requests are failed with the
                // original one.
                var ex = failed.Error;
                ex = ex.PruneToSignificant();
                this.Warning(true, "W4836-07: dataset mapper failed: " + ex.Message, new object[] { ex });
                this.CancelPending(failed.Error);
            }
            else if (this.State is Disposing)
            {
                // Releases waiting Dispose callers and fails held requests with
                // ObjectDisposedException, then queues DisposedEvent to move on to Final.
                this.CancelPending();
                QueueEvent(new DisposedEvent());
            }
            else if (this.State is Final)
            {
                // Dispose requests that arrived while Disposing are released here.
                CancelPending();
            }
        }

        protected override void OnExitState(StateBase sold)
        {
            base.OnExitState(sold);
            // Save waiters are completed on leaving Saving: with null when the next state is
            // Ready, with the Failed error, or with an ApplicationException otherwise, for example
            // when a save started by Dispose moves on to Disposing.
            if (sold is Saving)
            {
                Exception error = null;
                if (this.State is Failed failed)
                {
                    error = failed.Error;
                }
                else if (!(this.State is Ready))
                {
                    error = new ApplicationException("E4842-13: save operation unsuccessful.");
                }
                _savewaiters.Complete(error, null);
            }
            else if (sold is Ready)
            {
                // Leaving Ready for Saving, Synchronizing or Failed stops a pending auto-save; it
                // is re-armed only when a Ready is entered with WasModified true.
                this.Scheduler.CancelTimeout("auto-save");
            }
        }

        /// <summary>
        /// Held requests get error, or ObjectDisposedException when none is given; dispose waiters
        /// are released without error, and _savewaiters are not touched here.
        /// </summary>
        protected virtual void CancelPending(Exception error = null)
        {
            error = error ?? new ObjectDisposedException("E4836-06: dataset mapper disposed.", (Exception)null);
            _pending.Complete(error, null);
            _disposers.Complete(null, null);
        }

        private void ProcessLoadComplete(LoadCompleteEvent e)
        {
            if (this.State is Loading)
            {
                this.SetState(
                    new Validating(e.DS)
                    );
            }
            else
            {
                this.ReportUnhandledEvent(e);
            }
        }

        private void ProcessValidated(ValidatedEvent e)
        {
            if (this.State is Validating validating)
            {
                // Subscribed only once validation succeeds, so file changes during loading never
                // start synchronization; Dispose removes the handler.
                this.Accessor.FileModified += this.OnAccessorFileModified;
                this.SetState(
                    new Ready(validating.DataSet)
                    );
            }
            else
            {
                this.ReportUnhandledEvent(e);
            }
        }

        private void ProcessDataSetModified(DataSetModifiedEvent e)
        {
            if (this.State is Ready ready)
            {
                // Example: with AutoExtendTimeout false, changes at t=0 and t=2 arm one timer at
                // t=0, so the SaveEvent is queued at t=3.0.
                if (!ready.WasModified || this.AutoExtendTimeout)
                {
                    ready.WasModified = true;
                    this.Scheduler.SetTimeout("auto-save", AutoSaveTimeout, () => QueueEvent(new SaveEvent()));
                }
            }
            else
            {
                this.ReportUnhandledEvent(e);
            }
        }

        private void ProcessFileModified(FileModifiedEvent e)
        {
            if (this.State is Ready ready)
            {
                // Leaving Ready cancels the auto-save timer; the same Ready is restored after
                // merging.
                this.SetState(new Synchronizing(ready));
            }
            else if (this.State is Saving)
            {
                // Notices during a save are dropped without a report, so a change seen while
                // Saving starts no synchronization.
                return;
            }
            else
            {
                this.ReportUnhandledEvent(e);
            }
        }

        private void ProcessSynchronizeComplete(SynchronizeCompleteEvent e)
        {
            if (this.State is Synchronizing synchronizing)
            {
                // Restores the kept Ready instance rather than a new one; OnEnterState then
                // re-arms auto-save if it was modified.
                this.SetState(synchronizing.Previous);
            }
            else
            {
                this.ReportUnhandledEvent(e);
            }
        }

        private void ProcessSave(SaveEvent e)
        {
            bool added = false;
            Exception error = null;
            try
            {
                // A Ready with no modification does not save: it falls through to the exception,
                // and the event completes with that InvalidOperationException.
                if (this.State is Ready ready && ready.WasModified)
                {
                    added = _savewaiters.Enqueue(e);
                    this.SetState(new Saving(ready, false));
                }
                else if (this.State is Saving)
                {
                    // A save already running covers this request, which completes with that save's
                    // outcome.
                    added = _savewaiters.Enqueue(e);
                }
                else
                {
                    throw new InvalidOperationException("E4842-11: can not save in state [" + this.State + "].");
                }
            }
            catch (Exception ex)
            {
                error = ex;
            }
            // Events not taken by a queue are completed here, with the caught error or with null.
            if (!added)
            {
                e.Complete(error);
            }
        }

        private void ProcessSaveComplete(SaveCompletedEvent e)
        {
            if (this.State is Saving saving)
            {
                if (!this.WasDisposed)
                {
                    // A new Ready starts with WasModified false, so the data just written is not
                    // saved again.
                    this.SetState(new Ready(saving.DataSet));
                }
                else
                {
                    // WasDisposed is set by Dispose before its request is processed, so a save
                    // started for disposal ends here.
                    this.SetState(new Disposing());
                }
            }
            else
            {
                this.ReportUnhandledEvent(e);
            }
        }

        private void ProcessDispose(DisposeEvent e)
        {
            bool added = false;
            // In Disposing or Saving the request only waits; a running save then ends in
            // Disposing, or in Failed, and both release it.
            if (this.State is Disposing)
            {
                added = _disposers.Enqueue(e);
            }
            else if (this.State is Saving)
            {
                added = _disposers.Enqueue(e);
            }
            else if (this.State is Ready ready && ready.WasModified)
            {
                added = _disposers.Enqueue(e);
                // Unsaved changes are written first; the true flag marks the Saving as started by
                // disposal.
                this.SetState(new Saving(ready, true));
            }
            else if (!(this.State is Final))
            {
                added = _disposers.Enqueue(e);
                this.SetState(new Disposing());
            }
            if (!added)
            {
                e.Complete(null);
            }
        }

        private void ProcessDisposed(DisposedEvent e)
        {
            if (this.State is Disposing)
            {
                this.SetState(new Final());
                // Runs the StatefulObject base dispose, which this class's Dispose override does
                // not call itself.
                base.Dispose(true);
            }
            else
            {
                this.ReportUnhandledEvent(e);
            }
        }

        /// <summary>
        /// Entry point for derived-class requests: the first one triggers loading; in Loading or
        /// Saving the request is held in _pending, in Ready the handler runs now, and in any other
        /// state it fails with E4836-03.
        /// </summary>
        protected void ProcessUserRequest<E>(E e, Func<E, bool> handler)
            where E : WaitableEvent
        {
            bool added = false;
            Exception error = null;
            try
            {
                if (this.State is Initial)
                {
                    // Loading is entered before the checks below, so this same first request is
                    // then held in _pending until Ready.
                    this.SetState(new Loading());
                }
                if (this.State is Loading || this.State is Saving)
                {
                    added = _pending.Enqueue(e);
                }
                else if (this.State is Ready)
                {
                    // added is true when the handler kept the event to complete it later itself.
                    added = this.InvokeHandler(e, handler);
                }
                else
                {
                    throw new InvalidOperationException("E4836-03: cannot [" + e + "] in state [" + (this.State) + "].");
                }
            }
            catch (Exception ex)
            {
                error = ex;
            }
            if (!added)
            {
                e.Complete(error);
            }
        }

        private void ProcessError(ErrorEvent e)
        {
            // Any state other than Failed and Final, Disposing included, moves to Failed; a second
            // error is only reported as unhandled.
            if (!(this.State is Failed) && !(this.State is Final))
            {
                this.SetState(new Failed(e.Error));
            }
            else
            {
                this.ReportUnhandledEvent(e);
            }
        }

        private bool InvokeHandler<E>(E e, Func<E, bool> handler)
            where E : WaitableEvent
        {
            bool success = false;
            try
            {
                // The handler returns true when it is done with the event and false when it keeps
                // it to complete later; the result is inverted so added means the event must not be
                // completed here.
                success = !handler.Invoke(e);
            }
            catch (Exception ex)
            {
                this.Warning(true, "E4836-05: handler for [" + e + "] failed: " + ex.Message, ex);
                throw ex.PreserveStackTrace();
            }
            return success;
        }

        /// <summary>
        /// Opens the accessor, reads its content as XML into a fresh dataset and closes it in every
        /// case; an empty file yields the empty dataset from CreateDataSet.
        /// </summary>
        private async Task<D> LoadDataSetFromAccessor()
        {
            D result = (D)this.CreateDataSet();
            await this.Accessor.Open(true);
            try
            {
                if (0 < this.Accessor.Content.Length)
                {
                    Stream stream = this.Accessor.Content;
                    // ReadXml reads from the current position, so the stream is rewound to read
                    // the whole content.
                    stream.Position = 0;
                    result.ReadXml(stream);
                    this.TraceSummary("M4935-19", "loaded", result);
                }
            }
            finally
            {
                await this.Accessor.Close();
            }
            return result;
        }

        /// <summary>
        /// Not awaited by OnEnterState: success queues LoadCompleteEvent to enter Validating, and
        /// any exception queues ErrorEvent to enter Failed.
        /// </summary>
        private async Task LoadWork()
        {
            D dataset;
            try
            {
                dataset = await LoadDataSetFromAccessor();
                QueueEvent(new LoadCompleteEvent(dataset));
            }
            catch (Exception ex)
            {
                QueueEvent(new ErrorEvent(ex));
            }
            finally
            {
                await Accessor.Close();
            }
        }

        /// <summary>
        /// Runs inline on entering Validating; either outcome is reported as a queued event.
        /// </summary>
        private void ValidateWork()
        {
            try
            {
                this.OnDataSetLoaded();
                this.QueueEvent(new ValidatedEvent());
            }
            catch (Exception ex)
            {
                this.QueueEvent(new ErrorEvent(ex));
            }
        }

        /// <summary>
        /// The dataset is serialized into memory first, so a WriteXml exception leaves the file's
        /// content untouched; only then is Content truncated and overwritten.
        /// </summary>
        private async Task SaveWork(D dataset)
        {
            var text = new MemoryStream();
            try
            {
                try
                {
                    await this.Accessor.Open(true);
                    dataset.WriteXml(text);
                    text.Position = 0;
                    this.Accessor.Content.SetLength(0L);
                    await text.CopyToAsync(this.Accessor.Content);
                    this.TraceSummary("M4935-19", "saved", dataset);
                }
                catch (Exception ex)
                {
                    ex = ex.PruneToSignificant();
                    this.Warning(true, "E4842-12: dataset saving error: " + ex.Message, ex);
                    // ErrorEvent is queued ahead of the SaveCompletedEvent below, which follows in
                    // every case.
                    this.QueueEvent(new ErrorEvent(ex));
                }
            }
            finally
            {
                await this.Accessor.Close();
                text.Dispose();
            }
            this.QueueEvent(new SaveCompletedEvent());
        }

        /// <summary>
        /// Reads the file into a second dataset and merges it into the current one; DataSet.Merge
        /// matches rows by primary key and, without preserveChanges, lets the file's values replace
        /// current ones.
        /// </summary>
        private async Task SynchronizeWork(D currentdataset)
        {
            try
            {
                D mergedataset = await LoadDataSetFromAccessor();
                currentdataset.Merge(mergedataset);
                // Only the Mount table's changed rows are counted and traced.
                DataTable modified = currentdataset.GetChanges().Tables["Mount"];
                int numberofmodifiedrows = modified.Rows.Count;
                this.Trace(true, LogSeverity.highlight, "M5118-03: synchronize found " + numberofmodifiedrows + " modification(s) ...");
                if (this.ShowSummary)
                {
                    this.TraceTableDiff(modified);
                }
                // AcceptChanges commits every pending row change, merged or local, so the next
                // GetChanges starts from this point.
                currentdataset.AcceptChanges();
            }
            catch (Exception ex)
            {
                // Errors are only logged and SynchronizeCompleteEvent is still queued, so a failed
                // merge returns to Ready rather than Failed.
                var error = ex.PruneToSignificant();
                this.Warning(true, "W5118-02: synchronization error: " + error.Message, error);
            }
            QueueEvent(new SynchronizeCompleteEvent());
        }

        /// <summary>
        /// Lists for each row every column whose Original and Current values differ, e.g. "Name: a
        /// → b"; an added row has no Original version, so its columns show an empty left side, as
        /// in "Name:  → b". Rows with no differing column produce no trace.
        /// </summary>
        private void TraceTableDiff(DataTable modified)
        {
            foreach (DataRow row in modified.Rows)
            {
                string text = null;
                foreach (DataColumn column in row.Table.Columns)
                {
                    object original = row.HasVersion(DataRowVersion.Original) ? row[column, DataRowVersion.Original] : null;
                    object current = row.HasVersion(DataRowVersion.Current) ? row[column, DataRowVersion.Current] : null;
                    if (!object.Equals(original, current))
                    {
                        text += $"{column.ColumnName}: {original} → {current}\n";
                    }
                }
                if (text != null)
                {
                    this.Trace(this.ShowMergeChanges, "M5118-04: mount entry " + row["CollectionURI"] + " modified:", text);
                }
            }
        }

        /// <summary>
        /// Only queues an event, so the state change happens later in ProcessFileModified.
        /// </summary>
        private void OnAccessorFileModified(object sender, EventArgs e)
        {
            QueueEvent(new FileModifiedEvent());
        }
    }
}
