/*
 * Copies the stream content named by a write context's transfers into destination repositories,
 * driven by events queued on the namespace's event loop. Transfer queues a block start, and the
 * block handler picks destinations for each transfer. It queues one start event for each transfer
 * that has a destination lacking the content, and each start event in turn queues one write event
 * per such destination. Writes run as tasks taken from a queue one at a time, and their results or
 * errors come back as events. A per-block TransferState counts outstanding work, collects errors
 * and queues the block-complete event when the count reaches zero, which finishes the original
 * start event.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DORLERIA.Content;
using DORLERIA.Changes;
using Common;

namespace DORLERIA.Namespaces.Implementation
{
    [IncludeType(typeof(ServiceProviderExtensions))]
    public abstract class Namespace02RepositoryTransfer : Namespace01State
    {
        /// <summary>
        /// Blocks registered by ProcessBlockStart and not yet removed by ProcessBlockComplete; the
        /// transfer status inquiry reads them.
        /// </summary>
        private readonly HashSet<Namespace00Abstract.ITransferState> _activeblocks;
        /// <summary>
        /// Write tasks that have been created but not started; ScheduleBlockTask adds them and
        /// InitiateBlockTasks starts them in queue order.
        /// </summary>
        private readonly Queue<Task> _pending;
        /// <summary>
        /// Started tasks whose TaskCompletedEvent has not yet been handled; its size limits how
        /// many writes run at once.
        /// </summary>
        private readonly HashSet<Task> _activetasks;

        #region user accessible context state
        /// <summary>
        /// Default destination returned by QueryTransferDestinations, and the fallback source in
        /// GetSourceRepository when content has no selected repository.
        /// </summary>
        public override object Repository { get; set; }

        /// <summary>
        /// When set, Transfer completes at once without queuing anything, and a transfer with no
        /// destinations only logs a warning instead of failing.
        /// </summary>
        public bool DisableRepository { get; set; }

        public bool UseHeadBeforePut { get; set; }
        #endregion

        protected Namespace02RepositoryTransfer()
        {
            _activeblocks = new HashSet<Namespace00Abstract.ITransferState>();
            _activetasks = new HashSet<Task>();
            _pending = new Queue<Task>();

            // transfer event management
            base.AddHandler<Namespace00Abstract.BlockStartEvent>(ProcessBlockStart);
            // The write tasks never touch block state themselves; they report back by queuing the
            // events handled here.
            base.AddHandler<Namespace00Abstract.BlockCompleteEvent>(ProcessBlockComplete);
            base.AddHandler<StreamTransferStartEvent>(ProcessStreamTransferStart);
            base.AddHandler<TransferCompleteEvent>(ProcessTransferComplete);
            base.AddHandler<TransferFailedEvent>(ProcessTransferFailed);
            base.AddHandler<DynamicStreamTransferEvent>(ProcessDynamicStreamTransfer);
            base.AddHandler<RepositoryStreamTransferEvent>(ProcessWriteRepositoryContent);
            base.AddHandler<StreamTransferCompleteEvent>(ProcessStreamTransferComplete);
            base.AddHandler<TaskCompletedEvent>(ProcessTaskCompleted);

            base.AddHandler<Namespace00Abstract.InquiryTransferStatusEvent>(ProcessInquiryTransferStatus);
        }

        #region abstract/virtual and definition methods
        /// <summary>
        /// Yields the single Repository when it is set and nothing otherwise; an override may
        /// return several destinations, and an empty result makes the transfer ineffective in
        /// ProcessBlockStart.
        /// </summary>
        protected virtual IEnumerable<object> QueryTransferDestinations(StreamContentTransfer transfer)
        {
            if (Repository != null)
                yield return Repository;
        }
        #endregion

        #region define event processors
        /// <summary>
        /// Registers the block's TransferState first, so a status inquiry counts the block while
        /// its transfers are running.
        /// </summary>
        private void ProcessBlockStart(Namespace00Abstract.BlockStartEvent e)
        {
            var ts = new TransferState(this, e);
            _activeblocks.Add(ts);
            // Logs and continues; an empty block ends with Outstanding at zero and completes
            // immediately below.
            if (!e.Write.Transfers.Any())
                Common.Log.Restraint("R2922-02: empty block {0} transfers ...", e.Write.Transfers.Count());
            foreach (var tx in e.Write.Transfers)
            {
                var source = tx.SourceContent;
                var destinations = QueryTransferDestinations(tx);
                tx.SetDestinations(destinations);
                if (!tx.Destinations.Any())
                {
                    Warning(ShowWarnings, "W2860-17: namespace transfer [" + tx + "] had no associated destinations.");
                }
                // A transfer starts when at least one destination does not already hold the source
                // content; if every destination has it, or there are none, it is marked
                // ineffective and adds nothing to Outstanding.
                if (tx.Destinations.Any(u => !source.HasRepository(u)))
                {
                    this.QueueEvent(new StreamTransferStartEvent(ts, tx));
                    ts.Outstanding++;
                }
                else
                {
                    // transfer is not effective
                    tx.SetIneffective();
                }
            }
            // With no transfers started, nothing would ever call Release, so the block is
            // completed here directly. Example: two transfers whose destinations already hold the
            // content leave Outstanding at 0.
            if (ts.Outstanding == 0)
                this.QueueEvent(new Namespace00Abstract.BlockCompleteEvent(ts));
        }

        /// <summary>
        /// Queues a write event for each destination missing the content, then a
        /// TransferCompleteEvent that releases the count added for this transfer in
        /// ProcessBlockStart. An exception, such as the missing-repository error, becomes a
        /// TransferFailedEvent instead, which releases that same count and records the error.
        /// </summary>
        private void ProcessStreamTransferStart(StreamTransferStartEvent e)
        {
            var tx = e.Transfer;
            var source = tx.SourceContent;
            var ts = e.Block;
            try
            {
                var content = tx.GetEffectiveStreamContent(source);
                var destinations = tx.Destinations;
                if (!destinations.Any())
                {
                    if (!DisableRepository)
                        throw new Exceptions.RepositoryRequiredException("E2320-04: namespace [" + this + "] missing repository; unable to store content.");
                    Log.Warning("W2320-05: namespace [{0}] not transferring [{1}].", this, content);
                }
                foreach (var target in destinations)
                {
                    // Checked again per destination, so only destinations lacking the content get
                    // a write event.
                    if (!source.HasRepository(target))
                    {
                        if (ShowStreamTransfer)
                        {
                            Common.Log.Debug("M2464-06: namespace [{0}] transfer {1}\n- content [{2}]\n- to: [{3}]", this, e.Transfer.Path.ToPath().Quote(QuoteFormat.SingleQuoteEscapeDuplicate), content, target);
                        }

                        // transfer work: initial
                        if (content.FileSize.HasValue && tx.TC != null)
                        {
                            // Reports the known total size as initial work before the write is
                            // queued; content of unknown size, or a transfer without a context,
                            // reports nothing here.
                            tx.TC.ReportWork(new Interfaces.TransferWork()
                            {
                                Status = Interfaces.TransferStatus.initial,
                                TotalBytes = content.FileSize.Value,
                            });
                        }

                        // schedule the event to complete queue the async operations ...
                        if (content is DORLERIA.Streams.IDynamicStreamContent ds)
                        {
                            // dynamic/upstream object
                            this.QueueEvent(new DynamicStreamTransferEvent(ts, tx, target, ds, source));
                        }
                        else
                        {
                            // static/repository object
                            this.QueueEvent(new RepositoryStreamTransferEvent(ts, tx, target, content, source));
                        }
                    }
                    else
                    {
                        // skip transfer to repositories that contain content
                    }
                }
                // primarily for enumeration issues
                this.QueueEvent(new TransferCompleteEvent(ts, e));
            }
            catch(Exception ex)
            {
                this.QueueEvent(new TransferFailedEvent(e, ex));
            }
        }
        #endregion

        /// <summary>
        /// Records the error on the block and still releases one outstanding count, so a failure
        /// lets the block finish; the block then completes with a RepositoryTransferException.
        /// </summary>
        private void ProcessTransferFailed(TransferFailedEvent e)
        {
            Warning("W2320-05: [" + this + "] transfer error [" + e.E + "]:\n" + e.Error.ToSummaryString());
            var ts = e.Block;
            ts.AddError(e.Error);
            // continue onward, but track success/error counts
            ts.Release(e.E as Namespace00Abstract.OutstandingBlockEvent);
        }

        /// <summary>
        /// When the inner event is the per-transfer StreamTransferStartEvent, it is not an
        /// OutstandingBlockEvent, so the cast yields null and only the counter drops. For a
        /// finished write, it is the write event, which is also removed from the block's
        /// outstanding set.
        /// </summary>
        private void ProcessTransferComplete(TransferCompleteEvent e)
        {
            // transfer completed or errored - release queue
            e.Block.Release(e.E as Namespace00Abstract.OutstandingBlockEvent);
        }

        /// <summary>
        /// Unregisters the block and finishes the BlockStartEvent queued by Transfer, which both
        /// the asynchronous OnComplete callback and the synchronous wait depend on.
        /// </summary>
        private void ProcessBlockComplete(Namespace00Abstract.BlockCompleteEvent e)
        {
            var ts = e.Block;
            if(_activeblocks.Remove(e.Block))
            {
            }
            else
            {
                Warning("W2443-02: @ProcessBlockComplete: block was not active.");
            }
            if(ts.HasErrors)
            {
                // Only the first 13 collected errors are attached to the exception.
                var ex = new Exceptions.RepositoryTransferException("E2030-01: namespace [" + this + "] repository content transfer failed.", ts.Errors.Take(13));
                ts.E.Complete(ex);
            }
            else
            {
                ts.E.Complete(null);
            }
        }
        /// <summary>
        /// processes dynamic stream, expecting the transfer to write data - the stream content
        /// may or may not be known.
        /// </summary>
        /// <param name="e"></param>
        private void ProcessDynamicStreamTransfer(DynamicStreamTransferEvent e)
        {
            // execute the repository content write in an async task ...
            ScheduleBlockTask(e, () => WriteDynamicContent(e));
        }

        /// <summary>
        /// Both write handlers only schedule the work; the actual I/O runs later on a task.
        /// </summary>
        private void ProcessWriteRepositoryContent(RepositoryStreamTransferEvent e)
        {
            ScheduleBlockTask(e, () => WriteRepositoryContent(e));
        }

        /// <summary>
        /// Stores the write result on the transfer, then releases the write through a
        /// TransferCompleteEvent whose inner event is the write event itself.
        /// </summary>
        private void ProcessStreamTransferComplete(StreamTransferCompleteEvent e)
        {
            // store result back in the content transfer ...
            e.E.Transfer.SetResult(e.Result);
            // queue a transfer completed event ...
            this.QueueEvent(new TransferCompleteEvent(e.E.Block, e.E));
        }

        /// <summary>
        /// Frees the running slot and starts the next pending task, if any.
        /// </summary>
        private void ProcessTaskCompleted(TaskCompletedEvent e)
        {
            _activetasks.Remove(e.T);
            InitiateBlockTasks();
        }

        /// <summary>
        /// Reports the number of active blocks, plus the count and summed size of outstanding write
        /// events across all of them.
        /// </summary>
        private void ProcessInquiryTransferStatus(Namespace00Abstract.InquiryTransferStatusEvent e)
        {
            e.ActiveBlocks = _activeblocks.Count;
            e.ActiveItems = _activeblocks.Sum(a => a.Count);
            e.ActiveBytes = _activeblocks.Sum(a => a.Bytes);
            e.Complete(null);
        }
        #region read & write transfer tasks
        /// <summary>
        /// Runs on a task, not in an event handler: it obtains the dynamic stream, writes it and
        /// disposes it, then reports success or failure as an event. Exceptions are caught here, so
        /// they arrive as a TransferFailedEvent.
        /// </summary>
        private void WriteDynamicContent(DynamicStreamTransferEvent e)
        {
            try
            {
                ValidateEventProcessing(false);
                IStreamContent content;
                using (var stream = e.DS.GetContent()) // <- transfer task call
                {
                    content = WriteContent(stream, e.DS, e.Repository, e.Transfer.TC, e.Directed);
                }
                this.QueueEvent(new StreamTransferCompleteEvent(e, content));
            }
            catch(Exception ex)
            {
                this.QueueEvent(new TransferFailedEvent(e, ex));
            }
        }

        /// <summary>
        /// Task body for static content: it reads the source stream through ReadContent with no
        /// explicit source, which in Namespace05ContentIO falls back to the content's selected
        /// repository, then writes it to the target and queues the result.
        /// </summary>
        private void WriteRepositoryContent(RepositoryStreamTransferEvent e)
        {
            var source = e.Source;
            var repository = e.Repository;
            try
            {
                ValidateEventProcessing(false);
                var stream = ReadContent(source, null);
                var content = WriteContent(stream, source, repository, e.Transfer.TC, e.Directed);
                if (ShowIO)
                {
                    Log.CreateDebug().WithHeader("[NIO.RR] stream {0} transfer completed:\n- source: [{1}]\n- target: [{2}]\n- result: {3}\n", source.OriginalDigest.To7String(), source.SelectedRepository, content.SelectedRepository, content).Submit();
                }
                this.QueueEvent(new StreamTransferCompleteEvent(e, content));
            }
            catch(Exception ex)
            {
                Log.CreateError().WithHeader("R3637-13: namespace [" + this + "] transfer [" + source + "] error:").WithExceptionData(ex).WithStackTrace().Submit();
                this.QueueEvent(new TransferFailedEvent(e, ex));
            }
        }
        #endregion

        /// <summary>
        /// Entry point for a write context. It calls completion with null event args and queues
        /// nothing when repositories are disabled, the write asks for no transfer, or there are no
        /// transfers.
        /// </summary>
        internal void Transfer(WriteContextRoot write, bool asynchronous, EventHandler completion)
        {
            if (DisableRepository)
            {
                // seal/terminal context root does *not* transfer!
                completion(this, null);
                return;
            }
            if (write.Options.NoTransfer)
            {
                completion(this, null);
                return;
            }
            if(!write.Transfers.Any())
            {
                completion(this, null);
                return;
            }
            var start = new Namespace00Abstract.BlockStartEvent(write);
            if (asynchronous)
            {
                // Asynchronous: the callback is attached to the start event and runs when the
                // block completes.
                start.OnComplete += completion;
                start = this.QueueEvent(start);
            }
            else
            {
                // Synchronous: waits for the start event to finish before calling completion.
                start = this.QueueEvent(start).WaitAndValidate();
                completion(this, null);
            }
        }
        #region internal async handling logic
        /// <summary>
        /// Wraps the work as an unstarted task and attaches CheckTask as its continuation before it
        /// can run. It then queues the task, and InitiateBlockTasks decides when it starts.
        /// </summary>
        void ScheduleBlockTask(Namespace00Abstract.BlockEvent e, Action action)
        {
            var task = new Task(action);
            task.ContinueWith(t => CheckTask(e, t));
            _pending.Enqueue(task);
            InitiateBlockTasks();
        }

        void InitiateBlockTasks()
        {
            // At most one write task runs at a time; the next one starts only after the running
            // task's TaskCompletedEvent is handled.
            while (_activetasks.Count < 1 && _pending.Any())
            {
                var ts = _pending.Dequeue();
                _activetasks.Add(ts);
                ts.Start();
            }
        }

        /// <summary>
        /// Always queues TaskCompletedEvent so the slot is freed even when the task faulted; a
        /// faulted task also adds a TransferFailedEvent for its block event.
        /// </summary>
        void CheckTask(Namespace00Abstract.BlockEvent e, Task t)
        {
            if (t.Exception != null)
                this.QueueEvent(new TransferFailedEvent(e, t.Exception));
            this.QueueEvent(new TaskCompletedEvent(t));
        }
        #endregion


        #region nested event and helper types
        /// <summary>
        /// Queued by ProcessBlockStart once for each transfer that needs copying.
        /// </summary>
        protected class StreamTransferStartEvent : Namespace00Abstract.BlockEvent
        {
            public readonly StreamContentTransfer Transfer;
            public StreamTransferStartEvent(TransferState block, StreamContentTransfer transfer) : base(block)
            {
                this.Transfer = transfer;
            }
        }

        /// <summary>
        /// Releases one outstanding count of its block; E identifies the event being released.
        /// </summary>
        class TransferCompleteEvent : Namespace00Abstract.BlockEvent
        {
            public Namespace00Abstract.BlockEvent E { get; }

            public TransferCompleteEvent(Namespace00Abstract.ITransferState block, Namespace00Abstract.BlockEvent e) : base(block)
            {
                this.E = e;
            }
        }

        /// <summary>
        /// The base receives the failed event's block, so the error is recorded on the right
        /// TransferState.
        /// </summary>
        class TransferFailedEvent : Namespace00Abstract.BlockEvent
        {
            public readonly Exception Error;
            public readonly Namespace00Abstract.BlockEvent E;
            public TransferFailedEvent(Namespace00Abstract.BlockEvent e, Exception ex) : base(e.Block)
            {
                this.E = e;
                this.Error = ex;
            }
        }

        protected abstract class StreamTransferToRepositoryEvent : Namespace00Abstract.OutstandingBlockEvent
        {
            public DORLERIA.Streams.IDirectedStreamContent Directed;
            public readonly StreamContentTransfer Transfer;
            public readonly object Repository;
            /// <summary>
            /// A source of unknown size counts as 0 bytes in the status totals.
            /// </summary>
            public override long ContentBytes => this.Transfer.SourceContent.FileSize.GetValueOrDefault();
            public StreamTransferToRepositoryEvent(Namespace00Abstract.ITransferState block, StreamContentTransfer transfer, object repository, DORLERIA.Streams.IDirectedStreamContent directed) : base(block)
            {
                // Transfer, repository and directed content are required; a null value throws at
                // construction.
                this.Transfer = transfer ?? throw new ArgumentNullException();
                this.Repository = repository ?? throw new ArgumentNullException();
                this.Directed = directed ?? throw new ArgumentNullException();
            }
        }

        protected class DynamicStreamTransferEvent : StreamTransferToRepositoryEvent
        {
            public readonly DORLERIA.Streams.IDynamicStreamContent DS;
            public DynamicStreamTransferEvent(Namespace00Abstract.ITransferState block, StreamContentTransfer transfer, object destination, DORLERIA.Streams.IDynamicStreamContent ds, DORLERIA.Streams.IDirectedStreamContent directed) : base(block, transfer, destination, directed)
            {
                this.DS = ds;

            }
            public override string ToString()
            {
                return this.GetType().Name + "(" + this.DS?.ToString() + ")";
            }
        }

        protected class RepositoryStreamTransferEvent : StreamTransferToRepositoryEvent
        {
            public readonly IStreamContent Source;
            public RepositoryStreamTransferEvent(Namespace00Abstract.ITransferState block, StreamContentTransfer transfer, object destination, IStreamContent sc, DORLERIA.Streams.IDirectedStreamContent directed) : base(block, transfer, destination, directed)
            {
                this.Source = sc;
            }
        }

        class StreamTransferCompleteEvent : Namespace00Abstract.NamespaceEvent
        {
            public readonly StreamTransferToRepositoryEvent E;
            public readonly IStreamContent Result;

            public StreamTransferCompleteEvent(StreamTransferToRepositoryEvent e, IStreamContent result)
            {
                this.E = e;
                this.Result = result;
            }

            public override string ToString()
            {
                return this.GetType().Name + "(" + this.Result?.ToString() + ")";
            }
        }

        class TaskCompletedEvent : Namespace00Abstract.NamespaceEvent
        {
            public readonly Task T;

            public TaskCompletedEvent(Task t)
            {
                this.T = t;
            }
        }

        /// <summary>
        /// Per-block bookkeeping shared by every event of one block.
        /// </summary>
        protected class TransferState : Namespace00Abstract.ITransferState
        {
            private readonly Namespace02RepositoryTransfer _parent;
            private readonly HashSet<Namespace00Abstract.OutstandingBlockEvent> _outstanding;
            private readonly List<Exception> _errors;
            /// <summary>
            /// Incremented by ProcessBlockStart and AddOutstanding and decremented by Release;
            /// reaching zero completes the block. It is a field so Interlocked can update it by
            /// reference.
            /// </summary>
            public int Outstanding;
            public Namespace00Abstract.BlockStartEvent E { get; }

            public bool HasErrors => _errors.Any();
            public IEnumerable<Exception> Errors => _errors;
            public int Count => _outstanding.Count;
            /// <summary>
            /// Sums ContentBytes of the outstanding events. Example: outstanding writes of 100 and
            /// 50 bytes give 150.
            /// </summary>
            public long Bytes => _outstanding.Sum(a => a.ContentBytes);

            public TransferState(Namespace02RepositoryTransfer parent, Namespace00Abstract.BlockStartEvent e)
            {
                this._parent = parent;
                this._errors = new List<Exception>();
                this._outstanding = new HashSet<Namespace00Abstract.OutstandingBlockEvent>();
                this.E = e;
            }

            public void AddOutstanding(Namespace00Abstract.OutstandingBlockEvent what)
            {
                Interlocked.Increment(ref this.Outstanding);
                this._outstanding.Add(what);
            }
            
            /// <summary>
            /// Decrements first, and the call that brings the count to zero queues the
            /// block-complete event. Example: Outstanding 1, one Release gives 0 and queues
            /// BlockCompleteEvent, while a further Release only goes to -1.
            /// </summary>
            public void Release(Namespace00Abstract.OutstandingBlockEvent what)
            {
                if (Interlocked.Decrement(ref this.Outstanding) == 0)
                {
                    // no more outstanding events - trigger a block complete ...
                    this._parent.QueueEvent(new Namespace00Abstract.BlockCompleteEvent(this));
                }
                // A null argument, as from the per-transfer release, changes only the counter.
                if (what != null)
                    this._outstanding.Remove(what);
            }
            /// <summary>
            /// Null errors are ignored, so they never make HasErrors true.
            /// </summary>
            public void AddError(Exception error)
            {
                if(error != null)
                    this._errors.Add(error);
            }
        }
        #endregion

        #region repository transfer helper methods
        /// <summary>
        /// Resolves the repository to read content from: the content's selected repository, else
        /// the namespace Repository.
        /// </summary>
        protected IStreamRepository GetSourceRepository(IStreamContent sc)
        {
            // validate source is either a repository or has an assigned repository
            var source = sc.SelectedRepository ?? this.Repository;
            if (source is IStreamRepository sr)
                return sr;
            // A service provider is asked for an IStreamRepository, and whatever the lookup
            // produces is returned without a further check.
            if (source is IServiceProvider sp)
            {
                sp.GetService(out sr);
                return sr;
            }
            // Neither a repository nor a service provider: throws.
            throw new Exceptions.RepositoryMissingException("Error E2030-02: unable to determine repository for [" + sc + "].");
        }

        #endregion
    }
}
