/*
 * Declares the state and event types of the compact catalog, plus the abstract stream hooks its
 * subclasses implement, and wraps an event state machine around them. CompactCatalog01State owns
 * one Machine that starts in CatalogEmpty. Callers queue events with QueueEvent, and handlers
 * registered through AddHandler process them. Each state change is logged when tracing is on and
 * then passed to OnStateChanged. LoadProtected and SaveProtected deal with the content of a
 * stream, while OpenStream and CloseStream decide where that stream comes from.
 */
namespace Security.Catalogs.Implementation.Compact
{
using System;
using System.Collections.Generic;
using System.IO;
using Common;
using global::Serialization.BER;
using Security.Serialization;
using Security.Exceptions;
using Security.Interfaces;
using Security.Interfaces.Catalogs;
using Security.Catalogs.Abstract;

internal abstract class CompactCatalog00: Catalog
{
    protected CompactCatalog00()
    {
    }

    /// <summary>
    /// Both are constant false, so the machine's event and state logging stays off.
    /// </summary>
    protected bool ShowState => false;
    protected bool ShowEvents => false;

    #region state

    protected abstract class CatalogState
    {
        /// <summary>
        /// Returns the type name only, which the state transition log lines use.
        /// </summary>
        public override string ToString()
        {
            return GetType().Name;
        }
    }

    protected abstract class CompactOpen : CatalogState
    {
        /// <summary>
        /// The stream open while a load or save is running in this state.
        /// </summary>
        public Stream Stream { get; }
        public CompactOpen(Stream s) : base()
        {
            Stream = s;
        }
    }

    protected class CatalogEmpty : CatalogState
    {
    }
    protected class CatalogIdle : CatalogState
    {
    }
    protected class CatalogModified : CatalogState
    {
    }
    protected class CompactOpening : CatalogState
    {
    }
    protected class CatalogFailed : CatalogState
    {
        /// <summary>
        /// Keeps the exception that put the catalog into this state.
        /// </summary>
        public readonly Exception Error;
        public CatalogFailed(Exception ex) : base()
        {
            Error = ex;
        }
    }
    protected class CompactFirstLoading : CompactOpen
    {
        public CompactFirstLoading(Stream s) : base(s)
        {
        }
    }
    protected class CompactSave : CompactOpen
    {
        public CompactSave(Stream s) : base(s)
        {
        }
    }

    #endregion

    #region events

    protected abstract class CatalogEvent
    {
        public override string ToString() => GetType().Name;
    }

    /// <summary>
    /// Events a caller can wait on for their result, as the public catalog calls do.
    /// </summary>
    protected abstract class CatalogWaitableEvent : WaitableEvent
    {
        public override string ToString() => GetType().Name;
    }
    
    protected class ReadEvent : CatalogWaitableEvent
    {
        /// <summary>
        /// Filled while the event is processed and read by the caller after waiting.
        /// </summary>
        public IEnumerable<CatalogKeyRecord> Results;
    }

    protected class UpdateEvent : CatalogWaitableEvent
    {
        public CatalogKeyRecord Argument;
        public UpdateEvent(CatalogKeyRecord argument): base()
        {
            Argument = argument;
        }
    }

    protected class DeleteEvent : CatalogWaitableEvent
    {
        public readonly byte[] KeyID;
        public bool WasRemoved;
        public DeleteEvent(byte[] keyid)
        {
            KeyID = keyid;
        }
    }

    protected class CommitEvent : CatalogWaitableEvent
    {
    }

    /// <summary>
    /// Not waitable; carries the exception given for a load.
    /// </summary>
    protected class LoadCompleteEvent : CatalogEvent
    {
        public Exception Error;
        public LoadCompleteEvent(Exception error) : base()
        {
            Error = error;
        }
    }

    protected class SaveCompleteEvent : CatalogEvent
    {
        public Exception Error;
        public SaveCompleteEvent(Exception error) : base()
        {
            Error = error;
        }
    }

    #endregion

    /// <summary>
    /// The writing flag selects whether the returned stream must allow writing.
    /// </summary>
    protected abstract Stream OpenStream(bool writing);

    protected abstract void CloseStream();

    protected abstract void LoadProtected(Stream stream);

    protected abstract void SaveProtected(Stream stream);

}

internal abstract class CompactCatalog01State: CompactCatalog00
{
    private class Machine : EventStateMachine<object, CatalogState>
    {
        private readonly CompactCatalog01State _parent;
        /// <summary>
        /// Every machine starts in CatalogEmpty.
        /// </summary>
        public Machine(CompactCatalog01State parent): base(new CatalogEmpty())
        {
            _parent = parent;
        }
        protected override void OnAfterEventProcess(object e)
        {
            base.OnAfterEventProcess(e);
            if (_parent.ShowEvents)
            {
                Log.Debug("[{0,-30}] state [{1,-30}] ----- [{2}]", _parent, State, e);
            }
        }
        protected override void OnAfterStateChange(CatalogState sold, CatalogState snew)
        {
            base.OnAfterStateChange(sold, snew);
            if (_parent.ShowEvents || _parent.ShowState)
            {
                Log.Pimp("[{0,-30}] state [{1,-30}] ====> [{2}]", _parent, sold, snew);
            }
            // Subclasses see each change through OnStateChanged, after it has been logged.
            _parent.OnStateChanged(sold, snew);
        }
    }

    public CompactCatalog01State(): base()
    {
        _machine = new Machine(this);
    }

    private readonly Machine _machine;

    protected virtual void OnStateChanged(CatalogState sold, CatalogState snew)
    {
    }

    /// <summary>
    /// Returns the same event instance so the caller can wait on it and read the results stored in
    /// it.
    /// </summary>
    protected T QueueEvent<T>(T e)
    {
        _machine.QueueEvent(e);
        return e;
    }

    protected void AddHandler<T>(Action<T> a)
    {
        _machine.AddHandler(a);
    }

    protected CatalogState State
    {
        get => _machine.State;
    }

    protected void SetState(CatalogState snew)
    {
        _machine.SetState(snew);
    }

    /// <summary>
    /// Logs E3506-10 with the event and the current state.
    /// </summary>
    protected void ReportUnhandledEvent(object e)
    {
        Log.Warning("E3506-10: [{0}] unhandled event [{1}] in state [{2}].", this, e, State);
    }
}

}//ns
