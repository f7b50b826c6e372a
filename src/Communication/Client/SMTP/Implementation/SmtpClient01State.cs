/*
 * Layers the SMTP client's shutdown and error handling on top of an event-driven state machine.
 * Derived layers queue events and register typed handlers through this class, and every state
 * change comes back to them through OnStateChanged. A close request waits in a queue until the
 * machine reaches Final. An error moves the client from a working state to Failed, and from Failed
 * or Closing on to Final. Dispose queues a close event and waits on it, so disposal relies on some
 * later step driving the machine into Final.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common;

namespace Communication.Client.SMTP.Implementation;

public abstract class SmtpClient01State : SmtpClient00Abstract
{
    /// <summary>
    /// Holds the current state and dispatches queued events to the handlers registered through
    /// AddHandler; its hooks call back into this instance after each state change.
    /// </summary>
    private readonly Machine _machine;
    
    /// <summary>
    /// The Process* handlers in every layer branch on the runtime type of this value.
    /// </summary>
    protected StateBase State => _machine.State;

    protected void SetState(StateBase snew)
    {
        _machine.SetState(snew);
    }           

    protected T QueueEvent<T>(T e)
    {
        _machine.QueueEvent(e);
        return e;
    }

    protected void AddHandler<T>(Action<T> a)
    {
        _machine.AddHandler(a);
    }

    //########################################################################

    #region CODE

    private readonly List<Exception> _errors;
    /// <summary>
    /// Close events waiting for the machine to reach Final; they are completed in OnStateChanged,
    /// so repeated close requests made while Closing all finish together.
    /// </summary>
    private readonly Queue<WaitableEvent> _closewaiters;

    public override IEnumerable<Exception> Errors => _errors;  

    protected SmtpClient01State()
    {
        _errors = new List<Exception>();
        _closewaiters = new Queue<WaitableEvent>();
        _machine = new Machine( this );

        // These handlers are registered before any derived constructor runs, so derived layers add
        // theirs afterwards and can override ProcessConnectionClosed and ProcessError.
        AddHandler<ErrorEvent>( ProcessError );
        AddHandler<ConnectionClosedEvent>( ProcessConnectionClosed );
        AddHandler<CloseEvent>( ProcessClose );
    }
    
    protected void TriggerError( Exception error )
    {
        QueueEvent( new ErrorEvent( error ) );
    }

    protected void TriggerError(string message)
    {
        QueueEvent( new ErrorEvent( new SmtpClientException(message ) ) );
    }

    protected void ReportUnhandledEvent( object e ) 
    {
        Log.Warning("[{0,-30}] unhandled event [{1}] state [{2}].", this, e, State );
    }

    protected override void Dispose( bool disposing )
    {     
        // The wait ends either at once, when ProcessClose finds the state already Final, or later,
        // when OnStateChanged drains the queued close waiters on entering Final.
        QueueEvent( new CloseEvent() ).Wait();
    }

    protected virtual void OnStateChanged( StateBase sold, StateBase snew )
    {
        if (snew is Final)
        {
            // The queue is drained completely, so every close request queued since Closing began
            // is released at once.
            while (_closewaiters.Any())
                _closewaiters.Dequeue().Complete();
        }
    }

    //########################################################################

    private void ProcessClose( CloseEvent e )
    {
        // From any state other than Final or Closing, the first close both queues its waiter and
        // starts Closing; later closes only queue, which keeps the transition from being repeated.
        if (State is Final)
        {
            e.Complete();
        }
        else if (State is Closing)
        {
            _closewaiters.Enqueue(e);
        }
        else
        {
            _closewaiters.Enqueue(e);
            SetState( new Closing() );
        }
    }

    protected virtual void ProcessError(ErrorEvent e)
    {            
        // Errors escalate step by step: a first error in a working state leads to Failed, a
        // further error in Failed or Closing leads to Final, and any error after Final is only
        // logged.
        if (State is Final)
        {
            Warning($"E2213-55: SMTP client error [{e.Error?.GetType()?.Name}] ignored:", e.Error);
        }
        else if (State is Failed || State is Closing)
        {
            Status($"E2251-17: SMTP client error [{e.Error?.GetType()?.Name}] in state [{State}]:", e.Error);
            SetState( new Final() );
        }
        else
        {
            Warning( $"E2209-03: SMTP client [{this}] error [{e.Error?.GetType()?.Name}] in state [{State}]:", e.Error );
            // Only errors raised from working states are kept in Errors; errors that arrive during
            // shutdown or after Final are logged but not stored.
            _errors.Add( e.Error );
            SetState( new Failed(e.Error));
        }
    }

    //########################################################################

    protected void ValidateEventProcessing( bool inside )
    {
        // Throws when the caller's expectation differs from the machine's IsProcessing flag, for
        // example when inside is true and no event is being processed.
        if ( !(_machine.IsProcessing == inside) )
            throw new InvalidOperationException( $"E3094-02: [{this}] must{( inside ? "" : " not" )} be in event-processing." );
    }

    #endregion
    //########################################################################

    private class Machine : EventStateMachine<object, StateBase>
    {
        private readonly SmtpClient01State _parent;

        public Machine( SmtpClient01State parent ) : base( new Initial() )
        {
            _parent = parent;
        }

        /// <summary>
        /// The base hook runs first, then optional logging, then the parent's OnStateChanged chain,
        /// so derived layers see every transition after it has been applied.
        /// </summary>
        protected override void OnAfterStateChange( StateBase sold, StateBase snew )
        {
            base.OnAfterStateChange( sold, snew );

            if ( _parent.ShowEvents || _parent.ShowState )
            {
                Log.Pimp( "[{0,-30}] state [{1,-40}] ====> [{2}].", _parent, sold, snew );
            }

            _parent.OnStateChanged( sold, snew );
        }

        protected override void OnBeforeEventProcess( object e )
        {
            base.OnBeforeEventProcess( e );
        }

        protected override void OnAfterEventProcess( object e )
        {
            base.OnAfterEventProcess( e );

            if (_parent.ShowEvents)
            {
                Log.Debug( "[{0,-30}] state [{1,-40}] ----- [{2}].", _parent, State, e );
            }
        }
    }
}
