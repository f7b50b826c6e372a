/*
 * Abstract base for synchronizers that defines the Start, Push and Stop contract, the state and
 * event classes a derived state machine works with, and shared trace helpers. Each instance gets a
 * process-wide sequence number at construction, used in ToString to tell instances apart in logs.
 * Derived classes supply the collection, store, scheduler, pull state and change-set installation
 * steps. Path, IO and URI are read through those abstract members, so they work only once the
 * derived class has set them.
 */
using System;
using System.Threading;

using Common;
using Common.Diagnostics;

using DORLERIA.Changes;
using DORLERIA.Diagnostics;
using DORLERIA.Extensions;
using DORLERIA.Interfaces;

namespace DORLERIA.Synchronizers
{
    public abstract class Synchronizer00Abstract : ISynchronizer
    {
        public event EventHandler Loaded;

        /// <summary>
        /// Public field defaulting to false; in this class only Trace reads it.
        /// </summary>
        public bool Verbose = false;

        /// <summary>
        /// Unlike ShowState and ShowEvents, this is a field read once at construction, so enabling
        /// the trace flag later does not affect existing instances.
        /// </summary>
        protected bool ShowChangeSet = ClassTrace.IsTraceEnabled(typeof(NamespaceChangeSetTraceFlag));

        public bool ShowState => ClassTrace.IsTraceEnabled(typeof(SynchronizerStateTraceFlag));

        public bool ShowEvents => ClassTrace.IsTraceEnabled(typeof(SynchronizerEventsTraceFlag));

        private static int _seqseed;

        public abstract  string Name { get; }

        public virtual AttributeName BindingName => null;

        public string[]            Path => Collection.Path;

        public virtual IInterchange Interchange => null;

        public abstract bool IsLoaded { get; }

        /// <summary>
        /// Casts the collection's host, so it throws InvalidCastException if the host does not
        /// implement INamespaceIO.
        /// </summary>
        public INamespaceIO       IO => (INamespaceIO) Collection.Host;

        public string            URI => Store.Location;

        public abstract ISynchronizerCollection Collection { get; }

        public abstract object Repository { get; }

        public abstract IChangeSetStore Store { get; }

        protected abstract PullState SPull { get; }

        public abstract long PullCounter { get; }

        protected Synchronizer00Abstract()
        {
            // Interlocked keeps the numbers unique when synchronizers are built on several
            // threads; the first instance in the process gets 1.
            _sequence = Interlocked.Increment(ref _seqseed);
        }

        public abstract void Start();

        public abstract void Push(ChangeSet cset);

        public abstract void Stop();

        public override string ToString()
        {
            // For example, the third synchronizer created in the process, if it is a
            // ControlledSynchronizer, prints as "ControlledSynchronizer(3)".
            return $"{GetType().Name}({_sequence})";
        }

        protected void Trace(string format, params object[] args)
        {
            if (Verbose) {
                Log.Debug($"[{ToString().PadRight(30)}] {format}", args);
            }
        }

        protected void TraceChangeSet(ChangeSet cset, string message)
        {
            if (ShowChangeSet) {
                Log.CreateHighlight()
                    .WithHeader("[{0,-30}] {1}", this, message)
                    .WithData(cset?.ToXml())
                    .Submit();
            }
        }

        protected void Warning(string format, params object[] args)
        {
            // Unlike Trace, this logs regardless of Verbose.
            Log.Warning(format, args);
        }

        public virtual object GetService(Type stype)
        {
            return null;
        }

        /// <summary>
        /// Standard dispose pattern: derived classes release resources in Dispose(bool), and
        /// finalization is suppressed afterwards.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        { }

        /// <summary>
        /// ToString of each state yields its type name, for example "Running", which keeps log
        /// output readable.
        /// </summary>
        protected abstract class SynchronizerState
        {
            public override string ToString()
            {
                return GetType().Name;
            }
        }

        protected class Initial : SynchronizerState
        { }

        protected class Loading : SynchronizerState
        { }

        protected class Running : SynchronizerState
        { }

        protected class Stopping : SynchronizerState
        { }

        protected class Final : SynchronizerState
        { }

        protected abstract class SynchronizerEvent
        {
            public override string ToString()
            {
                return GetType().Name;
            }
        }

        protected class StartEvent : SynchronizerEvent
        { }

        protected class StopEvent : SynchronizerEvent
        { }

        protected class DisposeEvent : SynchronizerEvent
        { }

        protected class PushEvent : SynchronizerEvent
        {
            public readonly ChangeSet   CS;

            public PushEvent(ChangeSet cs)
            {
                 CS = cs;
            }
        }

        protected class PullInitiateEvent : SynchronizerEvent
        { }

        protected class PullCompletedEvent : SynchronizerEvent
        { }

        protected class ErrorEvent : SynchronizerEvent
        {
            public readonly Exception  Error;

            public ErrorEvent(Exception error)
            {
                Error = error;
            }
        }

        protected class FlushAggregateEvent : SynchronizerEvent
        { }

        /// <summary>
        /// Values reported through SPull; this class declares them but does not read them itself.
        /// </summary>
        protected enum PullState
        {
            Inactive,
            Working,
            Again,
            Stop,
        }

        protected const double AggregateFlushInterval = 1.0;

        protected abstract void ProcessPullInitiate(PullInitiateEvent e);

        protected abstract bool ShouldChangeSetBeInstalled(ChangeSet cset);

        protected abstract void InstallChangeSet(ChangeSet cset);

        protected void TriggerLoaded()
        {
            // The null-conditional call makes raising Loaded harmless when nobody has subscribed.
            Loaded?.Invoke(this, new EventArgs());
        }

        protected virtual void OnEnterLoading()
        {}

        protected virtual void OnPullCompleted()
        {}

        protected virtual void OnEnterStopping()
        { }

        protected virtual void OnEnterFinal()
        {}

        protected abstract TimerScheduler Scheduler { get; }

        private readonly int _sequence;
    }
}
