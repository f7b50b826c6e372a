using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Common;
using DORLERIA.Streams;
using DORLERIA.Streams.Data;
using DORLERIA.Streams.IO;
using DORLERIA.Streams.IO.Contexts;
using DORLERIA.Diagnostics;
using DORLERIA.Extensions;
using DORLERIA.Streams.Abstract;
using Common.Data;
using DORLERIA.Interfaces;
using Security.Context;
using Common.Diagnostics;
using DORLERIA.Database.Results;
using DORLERIA.Changes;
using DORLERIA.Replication.Data;
using Common.Stateful;
using DORLERIA.Repositories;

namespace DORLERIA.FileSystems
{
    /// <summary>
    /// Implements a stream that uses the Advanced Object Namespace 
    /// to provide location and access to binary content.
    /// </summary>
    internal class DORLERIA4260Stream : DORLERIAStream
    {
        private readonly Lazy<List<IRepositoryLocator>>
            _repositories;

        private readonly WaitableEventQueue<ReportEvent>
           _reportwaiters;

        private bool
           _wasdisposed;

        public DORLERIA4260Stream(DORLERIA4260FileSystem parent, string[] path, IStreamLocator locator = null,
            bool forreadonly = false, IRepositoryBindingSource bs = null)
            : base(locator, forreadonly, bs)
        {
            Parent = parent;
            PathSegments = path;
            _repositories = new Lazy<List<IRepositoryLocator>>(ValidateRepositories);
            _reportwaiters = new WaitableEventQueue<ReportEvent>();

            AddHandler<ReportEvent>(ProcessReport);
            AddHandler<ReportCompletedEvent>(ProcessReportCompleted);
        }

        public DORLERIA4260FileSystem Parent
        {
            get;
        }

        public string[] PathSegments
        {
            get;
        }

        private List<IRepositoryLocator> Repositories => _repositories.Value;

        /// <summary>
        /// Repositories come from the collection's publications. With no publications the list is
        /// empty, not null.
        /// </summary>
        private List<IRepositoryLocator> ValidateRepositories()
        {
            List<IRepositoryLocator> list;
            IEnumerable<CollectionPublisherStatus> pubs = Parent.GetReplicationStatus().Publications;

            // The DORLERIA file system supports replication sets that have default repositories
            // as well as repositories that are inserted into the collection's replication 
            // set directly (i.e., publications).
            //
            if (null != pubs)
            {
                // Convert collection publication to repository URI to repository locators.
                //
                list = pubs.Select(p => p.RepositoryURI).Select(r => Manager.GetRepositoryLocator(r)).ToList();
            }
            else
            {
                list = new List<IRepositoryLocator>();
            }
            return list;
        }

        /// <summary>
        /// Gets a value indicating where or not to trace operations for this stream.
        /// </summary>
        protected override bool ShowIO =>
            base.ShowIO || ClassTrace.IsTraceEnabled(typeof(DORLERIA4260Stream));

        /// <summary>
        /// Gets a value indicating where or not to trace operations for this stream.
        /// </summary>
        protected override bool ShowModified =>
            base.ShowModified || ClassTrace.IsTraceEnabled(typeof(DORLERIA4260Stream));

        /// <summary>
        /// Release resources for the stream when specified.
        /// </summary>
        /// <param name="disposing">
        /// true to dispose of managed resources.</param>
        /// <remarks>
        /// Derived types should not override this method since it cannot be guranteed to execute
        /// within well-defined lease (execution) boundaries. 
        /// </remarks>
        protected override void Dispose(bool disposing)
        {
            if (!WasDisposed)
            {
                // Set before queueing, so ProcessReportCompleted knows to dispose of the stream
                // rather than return it to Reading.
                _wasdisposed = true;

                // Aggregate the stream locator.
                //
                if (WasModified)
                {
                    ReportEvent rpt = this.QueueEvent(new ReportEvent(true));
                    // Waits only when not already on the processing path, where waiting on its own
                    // queued event would block.
                    if (!IsProcessing)
                    {
                        rpt.Wait();
                    }
                }
                else
                {
                    base.Dispose(disposing);
                }
            }
        }

        /// <summary>
        /// Notify the stream.
        /// </summary>
        /// <remarks>
        /// Derived types should not override this method since it cannot be guranteed to execute
        /// within well-defined lease (execution) boundaries. 
        /// </remarks>
        public override void Flush()
        {
            if (WasModified)
            {
                ReportEvent rpt = this.QueueEvent(new ReportEvent(false));
                if (!IsProcessing)
                {
                    rpt.Wait();
                }
            }
            else
            {
                // No-op.
            }
        }

        /// <summary>
        /// Notify the stream.
        /// </summary>
        /// <remarks>
        /// Derived types should not override this method since it cannot be guranteed to execute
        /// within well-defined lease (execution) boundaries. 
        /// </remarks>
        public override Task FlushAsync(CancellationToken cancellationToken)
        {
            Task t;
            if (WasModified)
            {
                ReportEvent rpt= this.QueueEvent(new ReportEvent(false));
                t = rpt.Task;
            }
            else
            {
                t = Task.FromResult(0);

            }
            return t;
        }

        /// <summary>
        /// Creates a new stream repository context and updates it user read options with 
        /// the file-system's repositories.
        /// </summary>
        /// <returns>a read context</returns>
        protected override RepositoryReadContext CreateRepositoryContext()
        {
            // Read contexts include the publication repositories, so content can be found in any
            // of them.
            RepositoryReadContext context = base.CreateRepositoryContext().WithRepositories(Repositories);
            // Downloads ask as the collection's user, as its replicators do.
            context.Security = Parent.Security;
            return context;
        }

        #region Reporting

        private class Reporting : StatefulStream.StateBase
        {
        }

        private class ReportEvent : WaitableEventTask<int>
        {
            public int ID
            {
                get;
            }

            /// <summary>
            /// Gets a value indicating whether or not report is being called by a Dispose() method.
            /// </summary>
            public bool Disposing
            {
                get;
            }

            public ReportEvent(bool disposing)
            {
                ID = ObjectNumberFactory.GetNextID();
                Disposing = disposing;
            }
            public override string ToString() => GetType().Name + "(" + ID.ToString() + ", " + Disposing.ToString() + ")";
        }

        private class ReportCompletedEvent : StatefulStream.EventBase
        {
            public ReportCompletedEvent(Exception error)
            {
                Error = error;
            }

            public ReportCompletedEvent(IStreamLocator locator)
            {
                Locator = locator;
            }

            public Exception Error
            {
                get;
            }

            public IStreamLocator Locator
            {
                get;
            }
        }

        /// <summary>
        /// Starts a report only from Writing, or from Reading or Initial when modified. While
        /// Reporting, later requests wait on the same report; otherwise the event completes at
        /// once.
        /// </summary>
        private void ProcessReport(ReportEvent e)
        {
            bool enqueued = false;
            Exception reportError = null;

            try
            {
                if (State is StatefulStream.Writing
                    || (State is StatefulStream.Reading || State is StatefulStream.Initial) && WasModified)
                {
                    // Enqueue the report task and request for the stream content to be aggregated.
                    //
                    Parent.ReportStream(this).ContinueWith(ReportComplete);
                    // The continuation may run before the state change below, but its completion
                    // event is queued through the event loop, which handles it after this handler
                    // finishes.
                    enqueued = _reportwaiters.Enqueue(e);

                    SetState(new Reporting());
                }
                else if (State is Reporting)
                {
                    // Enqueue this event while a report operation is in-process.
                    //
                    enqueued = _reportwaiters.Enqueue(e);
                }
                else
                {
                    // No-op.
                }
            }
            catch (Exception error)
            {
                reportError = error;
            }

            // Events that were not queued (no-op or exception) are completed here, so a waiter is
            // never left pending.
            if (!enqueued)
            {
                e.Complete(reportError);
            }
        }

        /// <summary>
        /// Runs on the task continuation thread. The result is marshalled back as an event, so
        /// state changes stay on the stream's event processing.
        /// </summary>
        private void ReportComplete(Task<IStreamLocator> task)
        {
            ReportCompletedEvent e;
            Exception error = task.Exception;

            if (null != error)
            {
                e = new ReportCompletedEvent(error);
            }
            else
            {
                e = new ReportCompletedEvent(task.Result);
            }

            DeferredCompletionWorker.Instance.QueueWork(() => this.QueueEvent(e));
        }

        private void ProcessReportCompleted(ReportCompletedEvent e)
        {
            if (State is Reporting)
            {
                if (null == e.Error)
                {
                    // The locator is applied only on success. Waiters still complete with the
                    // error on failure.
                    ReportStreamLocator(e.Locator);
                }

                // Notify any and all stream write-waiters.
                //
                WaitableEventQueue<ReportEvent> waiters = _reportwaiters.Detach();
                DeferredCompletionWorker.Instance.QueueWork(() => waiters.Complete(e.Error));

                if (_wasdisposed)
                {
                    // Dispose of this stream now.
                    //
                    base.Dispose(true);
                }
                else
                {
                    // This stream is in its reading state.
                    //
                    SetState(new StatefulStream.Reading());
                }
            }
            else
            {
                // A completion that arrives outside Reporting is reported as unhandled, not
                // applied.
                ReportUnhandledEvent(e);
            }
        }

        #endregion
    }

}
