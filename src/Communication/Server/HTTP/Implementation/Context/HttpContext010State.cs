using System;
using System.IO;
using System.Text;
using System.Security.Cryptography.X509Certificates;

using Common;
using Communication.Server.HTTP.Abstract; 
  
namespace Communication.Server.HTTP.Implementation.Context 
{
  /// <summary>Defines the http-context state management base.</summary>
  public abstract class HttpContext010State : HttpContext000Abstract
  { 
    /// <summary>Defines the current operation state.</summary>
    protected struct ExecState
    {
      /// <summary>Gets if the execution is completed.</summary>
      public bool Completed;
      /// <summary>Gets if execution is asynchronous.</summary>
      public int AsyncFlag;
      /// <summary>Listens to the execution has compled normllay.</summary>
      public bool HasFailed;

      /// <summary>Tests if operation is done?</summary>
      public bool CanComplete { get { return(AsyncFlag == 0 || 2 == AsyncFlag) && Completed; } }

      /// <summary>Intializes the async stetup.</summary>
      public void AsyncStart() { AsyncFlag = 1; }
      /// <summary>Intializes the async stetup.</summary>
      public void AsyncWait() { AsyncFlag = 2; }
    }


    /// <summary>
    /// Runs the events queued for one context and calls back into the context after every state
    /// change; it starts in Initial.
    /// </summary>
    private class Machine : EventStateMachine<object, IoState>
    {
      /// <summary>Dependent on the parent class.</summary>
      private readonly HttpContext010State _parent;
      /// <summary>Constructs an instance.</summary>
      /// <param name="parent">The virtual parent for state-op.</param>
      public Machine(HttpContext010State parent) : base(new Initial()) { _parent = parent; }

      /// <summary>Gives a derived a chance to respond to an incoming event processing.</summary>
      /// <param name="e">The raw event instance.</param>
      protected override void OnBeforeEventProcess(object e) { base.OnBeforeEventProcess(e); }
      /// <summary>Gives a derived a chance to respond to a completed metod handler invocation.</summary> 
      /// <param name="e">The raw event instance.</param>
      protected override void OnAfterEventProcess(object e) { base.OnAfterEventProcess(e); }
      /// <summary>Gives a derived a chance to respond to a state changed.</summary>
      /// <param name="sold">The old state.</param>
      /// <param name="snew">The current/same state.</param>
      protected override void OnAfterStateChange(IoState sold, IoState snew)
      {
        // The base runs first, so the machine's own work on the change is done before the context
        // reacts to it.
        base.OnAfterStateChange(sold, snew);
        // This is how entry and exit hooks such as OnEnterReadHeader and Cleanup get run; without
        // it a SetState would have no side effects.
        _parent.OnStateChanged(sold, snew);
      }
    }


    /// <summary>The event/state machine instance.</summary>
    private readonly Machine _machine;
    /// <summary>The time request processing was started.</summary>
    private DateTime _tstart;
    /// <summary>The time request processing was completed.</summary>
    private DateTime _tend;
    /// <summary>The high-water indicator.</summary>
    private bool _hiwater;
    /// <summary>The close-after indicator.</summary>
    private bool _closeafter;


    /// <summary>Bind the given event-handler (cast it first).</summary>
    /// <typeparam name="E">Specifies the event type.</typeparam>
    /// <param name="a">The event handler.</param>
    protected void AddHandler<E>(Action<E> a) { _machine.AddHandler<E>(a); }

    /// <summary>Queues the given instance to th event-machine.</summary>
    /// <typeparam name="E">Specifies the event type.</typeparam>
    /// <param name="e">The event instance.</param>
    /// <returns>The value of the parameter.</returns>
    protected override E QueueEvent<E>(E e) { _machine.QueueEvent(e); return e; }

    /// <summary>Sets/forces the state of the machine.</summary>
    /// <param name="snew">The new state.</param>
    protected void SetState(IoState snew) { _machine.SetState(snew); }

    /// <summary>Gets the current state of the state-maching.</summary>
    protected IoState State { get { return _machine.State; } }

    /// <summary>Gets the duration so far (seconds).</summary>
    public override double Duration { get { return (_tend-_tstart).TotalSeconds; } }

    /// <summary>Gets this time request processing was started.</summary>
    public override DateTime StartTime { get { return _tstart; } }
    
    /// <summary>
    /// This setter is private and nothing in this class assigns it, so it stays false unless set
    /// somewhere else.
    /// </summary>
    internal bool IsClosing { get; private set; }

    /// <summary>Gets if if execute operations are considers saturated (high-watermark).</summary>
    protected override bool IsHiWater { get { return _hiwater; } }
    /// <summary>Gets if close set-sete is enbaled.</summary>
    protected override bool ShouldCloseConnection { get { return _closeafter; } }

    /// <summary>Gets the state of the machine to prevent double-processing.</summary>
    protected bool IsProcessing { get { return _machine.IsProcessing; } }

    /// <summary>Gets or sets a read-pending flag.</summary>
    internal int ReadState { get; set; }

    /// <summary>Gets or sets the writer state.</summary>
    internal int WriteState { get; set; }

    /// <summary>Indicates we are waiting for a line-feed to complete the line state when done reading. </summary>
    internal bool LineFeedPending { get; set; }

    /// <summary>Gets if network I/O is in read-state.</summary>
    internal bool IsReadPending 
    { 
      get 
      { 
        // These are the three states that implement IShouldReceive without also allowing execution
        // or sending.
        return State is ReadHeader || State is ReadContent || State is KeepAlive; 
      }  
    } 
 
    /// <summary>Gets or sets the client-side certificate of SSL context if required.</summary>
    internal X509Certificate2 ClientCertificate { get; set; }

    /// <summary>Gets or sets a trace chain of the certificate chain for the client certificate.</summary>
    internal X509Chain CertificateChain { get; set; }
     

    /// <summary>Defines the client header strigns.</summary>
    protected StringBuilder _headerLines = new StringBuilder();
    /// <summary>Defines the header position during reading (per-request).</summary>
    protected int       _headerPosition = 0;
     
    /// <summary>Gets a flag that indicates if execution has been initiated.</summary>
    protected bool _executeinitiated = false;
    /// <summary>Connection indicator to indicate closing - defaults to kkep-alive ~ false.</summary>
    protected bool _mustcloseafter = false;



    /// <summary>Constructs an instance.</summary>
    public HttpContext010State() 
    { 
      // Must come before the AddHandler calls, because they register on this instance.
      _machine = new Machine(this);

      // Each event type is bound once here; derived constructors run later and add their own
      // types, such as TimeoutEvent.
      AddHandler<Event>(ProcessEvent);
      AddHandler<StartEvent>(ProcessStart);
      AddHandler<ExecuteContinueEvent>(ProcessExecuteContinue);
      AddHandler<RequestCompleteEvent>(ProcessRequestComplete);
      AddHandler<ResponseDeliveredEvent>(ProcessResponseDelivered);
      AddHandler<TransactionCompletedEvent>(ProcessTransactionCompleted);
      AddHandler<EndTransactionEvent>(ProcessEndTransaction);
      AddHandler<ExecuteCompletedEvent>(ProcessExecuteCompleted);
      AddHandler<ExecuteErrorEvent>(ProcessExecuteError);
      AddHandler<TerminalErrorEvent>(ProcessTerminalError);
      AddHandler<ErrorEvent>(ProcessError);
      AddHandler<SetCloseAfterEvent>(ProcessSetCloseAfter);
      AddHandler<CloseEvent>(ProcessClose);
      // ErrorEvent gets its own handler apart from its two subclasses, so events of the subclass
      // types are expected to go to their own handlers.
      AddHandler<CleanupCompletedEvent>(ProcessCleanupCompleted);
    } // ..ctor

    /// <summary>Controls low-level JIT tracing.</summary>
    public override bool DisableTrace { get { return S.DisableTrace; } }         


    /// <summary>Generates an error-message.</summary>
    /// <param name="format">The message.</param>
    /// <param name="args">The attached data.</param>
    [System.Diagnostics.Conditional("DEBUG")]
    protected void TraceError(string format, params object[] args)
    {
      // With the Conditional attribute, calls to this method are removed when DEBUG is not
      // defined, so no argument may have side effects that other code depends on.
      Log.Debug("[" + this + "] " + format, args);
    } // ..TraceError
    
        
    /// <summary>Formats the instance as a text that is localizable.</summary>
    /// <returns>A displayable format for state instance.</returns>
    public override string ToString() { return GetType().Name + "(" + ID + ")"; } 
    
    
    /// <summary>Gives a derived a chance to respond to a completion (debug info).</summary>
    protected override void OnEnterCompleted() 
    { 
      // The end time is taken on entering Completed, so Duration measures one whole transaction
      // from the start of header reading.
      base.OnEnterCompleted();

      // UTC keeps the duration correct if local clock time shifts, for example at a
      // daylight-saving change.
      _tend = DateTime.UtcNow; 
    } // ..OnEnterCompleted
     
   
    /// <summary>Starts the cleanup off and will flip over to the Cleanup State [locally-sealed].</summary>
    protected override void OnTransactionCompleted() { QueueEvent(new EndTransactionEvent()); }

    /// <summary>Starts the cleanup off and will flip over to the Cleanup State [locally-sealed].</summary>
    protected override void Cleanup() { S.UnRegister(this); QueueEvent(new CleanupCompletedEvent()); }

    /// <summary>Gives subsequent handlers a chance to intialize write-header state.</summary>
    protected virtual void EnterWriteHeader() { }

    /// <summary>Resets the per-request variations of variables.</summary>
    protected virtual void ResetPerRequestVariables()
    {
      _executeinitiated = false;
    }


    /// <summary>Intializes state variables for reading headers.</summary>
    private void OnEnterReadHeader() 
    {
      // Clears the read-side flags left by the previous request on a kept-alive connection before
      // a new request starts.
      ReadState = 0;
      LineFeedPending = false;

      // Resets the per-request flags before StartRequest, so the new request never sees
      // _executeinitiated from the previous one.
      ResetPerRequestVariables();
      StartRequest();

      // The idle timer is armed again for every request, so a kept-alive connection that sends
      // nothing is closed when the timeout runs out.
      EnableIdleTimer(true);
      // Marks where Duration starts for this request.
      _tstart = DateTime.UtcNow;

      // Once close-after is set, the connection closes here and does not read another request.
      if (_mustcloseafter) QueueEvent(new CloseEvent("must-close-after"));
      else QueueEvent(new ReceiveStartEvent()); 
    }
      
      
    /// <summary>Controls the re-triggering the state-machine to request transition (from).</summary>
    /// <param name="e">The next event to post.</param>
    protected void PostEvent(Event e)
    {
      // Goes through the same queue as every other event, so ProcessEvent runs later in order and
      // never inside the caller.
      QueueEvent(e); 
    }

    /// <summary>Gives subsequent handlers a chance to intialize write-content sate.</summary>
    protected virtual void OnEnterRawMode() { }

    /// <summary>Gives subsequent handlers a chance to intialize write-content state.</summary>
    protected virtual void OnExitRawMode() { }

               
          
    /// <summary>Initiates a continuation of reading.</summary>
    internal void ContinueReading()
    {
      // Handled in ProcessEvent: clears the high-water flag and starts a receive if the reader is
      // ready.
      PostEvent(Event.RequestLowWater);
    } // ..ContinueReading

    /// <summary>Initiates a high-water situation.</summary>
    internal void TriggerHiWater()
    {
      // Handled in ProcessEvent: sets the high-water flag and starts execution if it has not
      // already been started.
      PostEvent(Event.RequestHiWater);
    } // ..HiWater
     

    /// <summary>Notifies that a state transition as taken place.</summary>
    /// <param name="sold">The old state (which is being left)/</param>
    /// <param name="snew">The new state (which is being entered)/</param>
    protected virtual void OnStateChanged(IoState sold, IoState snew) 
    {
      // Leave hooks run before enter hooks, so the old state's cleanup is done before the new
      // state starts.
      if (sold is Executing) OnLeaveExecute();
      else if (sold is WriteContent) LeaveWriteContent();
      else if (sold is RawMode) OnExitRawMode();

      // Entering Closing calls Cleanup, which unregisters the context and queues
      // CleanupCompletedEvent.
      if (snew is ReadHeader) OnEnterReadHeader();
      else if (snew is Completed) OnEnterCompleted();
      else if (snew is KeepAlive) EnterKeepAlive();
      else if (snew is WriteHeader) EnterWriteHeader();
      else if (snew is RawMode) OnEnterRawMode();
      else if (snew is Closing) Cleanup();
    }
    // ========================================================================================================================


    /// <summary>Processess the initial startup.</summary>
    /// <param name="e">The starting event.</param>
    private void ProcessStart(StartEvent e) 
    {
      // StartEvent is handled only in Initial and SecurityEstablished; in any other state it is
      // reported and dropped.
      if (State is Initial) 
      {
        // Starting is set before AcquireIOStream, so events handled while the stream is being set
        // up do not find the context still in Initial.
        SetState(new Starting());

        // The stream is acquired once and cannot be given back afterwards.
        AcquireIOStream();

        // With a server certificate, ReadHeader waits until negotiation ends; that path returns
        // through the SecurityEstablished branch below.
        if (S.ServerCertificate != null) 
        {
          QueueEvent(new SecurityStartEvent()); // Add SSL negotiation...
          return;  
        } // ..if
        
        // Entering ReadHeader runs OnEnterReadHeader, which arms the idle timer and queues the
        // first receive.
        SetState(new ReadHeader());
      }
      else if (State is SecurityEstablished)
      {
        SetState(new ReadHeader());
      }
      else
      {
        ReportUnhandledEvent(e);
      } // ..ifelse
    } // ..ProcessStart


    /// <summary>Processess the protocol event.</summary>
    /// <param name="e">The error event.</param>
    private void ProcessEvent(Event e)
    {
      // Protocol events that arrive in Closing or Final are dropped without a warning.
      if (State is IShutdown)
        return;

      switch (e) 
      {
        // A receive starts only if the reader reports it is ready; otherwise reading waits for the
        // next low-water event.
        case Event.RequestLowWater: _hiwater = false; if(IsReadyToReceive()) QueueEvent(new ReceiveStartEvent()); break;
        // The _executeinitiated check keeps the handler from running twice for one request.
        case Event.RequestHiWater: _hiwater = true; if (!_executeinitiated) PostEvent(Event.ExecuteInitiate); break;

        case Event.ExecuteInitiate: OnExecuteInitiate(); break;
        case Event.ExecuteAsyncStart: OnExecuteAsyncStarted(); break;
        case Event.ExecuteAsyncWait: OnExecuteAsyncWait(); break; 
        // Has no effect at this level.
        case Event.ServerBusy: break;
         
        // Routed through CloseEvent, so this close follows the same path as any other close.
        case Event.IdleTimeout: QueueEvent(new CloseEvent("idle-timeout")); break;
      } 
    } // ..ProcessException


    /// <summary>Processess the completed read header-frame.</summary>
    /// <param name="e">The complaintes headers event.</param>
    private void ProcessRequestComplete(RequestCompleteEvent e) 
    {      
      // Once shutdown has begun, a late request-complete must not move the context out of Closing.
      if (State is IShutdown) return;

      // The null-conditional lets this event arrive before a request object exists.
      Q?.SetRequestReaderCompleted(); 

      // The idle timer is for the wait between requests; it must not close the connection while
      // the request runs. OnEnterReadHeader arms it again for the next request.
      EnableIdleTimer(false);

      // The high-water flag is cleared because the whole request has been read. Execution starts
      // here unless high water already started it.
      _hiwater = false; SetState(new Executing()); if (!_executeinitiated) PostEvent(Event.ExecuteInitiate);
    }

    /// <summary>Processess the complete execution event.</summary>
    /// <param name="e">The completed event.</param>
    private void ProcessExecuteContinue(ExecuteContinueEvent e)
    {
      // In Closing this event is expected and dropped quietly; in Final it is reported.
      if (State is IShutdown) { if (State is Closing) return;  ReportUnhandledEvent(e); return; }

      OnExecuteContinue();
    }

    /// <summary>Processess the complete execution event.</summary>
    /// <param name="e">The completed event.</param>
    private void ProcessExecuteCompleted(ExecuteCompletedEvent e) { OnExecuteCompleted(); }

    /// <summary>Processess the data sending event.</summary>
    /// <param name="e">The next operation.</param>
    private void ProcessResponseDelivered(ResponseDeliveredEvent e) { OnSendComplete(); }

    /// <summary>Processess the transaction completed event.</summary>
    /// <param name="e">The next operation.</param>
    private void ProcessTransactionCompleted(TransactionCompletedEvent e) 
    {

      // A transaction that completes after shutdown has begun is reported and does nothing.
      if (State is IShutdown) { ReportUnhandledEvent(e); return; }

      OnTransactionCompleted();
    }


    /// <summary>Processess the transaction completed event.</summary>
    /// <param name="e">The next operation.</param>
    private void ProcessEndTransaction(EndTransactionEvent e) { SetState(new Completed()); }
      

    /// <summary>Processess errors from operation - which usually are abortive (default implementation).</summary>
    /// <param name="e">The error event.</param>
    private void ProcessError(ErrorEvent e)
    {
      // Logs only; this handler does not close the connection or change state.
      if (ShowWarnings)
        Log.Create(LogSeverity.forward).WithHeader("E2075-12: HTTP context [" + ID + "] error in state [" + State + "] event [" + e + "]:").WithExceptionData(e.Error).Submit();
    } // ..ProcessException

     
    /// <summary>Processess execute errors.</summary>
    /// <param name="e">The execution error event.</param>
    private void ProcessExecuteError(ExecuteErrorEvent e)
    { 
      Exception exex = e.Error;
      // The return value is ignored; whatever the ref leaves in exex is what OnExecuteError
      // receives.
      OnTranslateError(ref exex);
      OnExecuteError(exex);
    } // ..ProcessExecuteError


    /// <summary>Processess exceptions at the most basic level.</summary>
    /// <param name="e">The error event.</param>
    private void ProcessTerminalError(TerminalErrorEvent e) 
    {
      // Inside this check ShowWarnings is always true, so the severity is always alert.
      if (ShowWarnings)
        Log.CreateWarning().WithSeverity(ShowWarnings ? LogSeverity.alert : LogSeverity.diagnostic).WithHeader("E2395-11: HTTP context [" + ID + "] terminal error [" + e.Error?.GetType().Name + "] in state [" + State + "]:").WithExceptionData(e.Error).Submit(); 
   
      // The whole event is the close reason, so the close trace shows the event type and the type
      // of its error.
      QueueEvent(new CloseEvent(e)); 
    } // ..EndForceClose

    /// <summary>Indicates if connection close is enabled.</summary>
    private void ProcessSetCloseAfter(SetCloseAfterEvent e) 
    { 
      // Read through ShouldCloseConnection.
      _closeafter = true; 
    }

    /// <summary>Processes close events.</summary>
    /// <param name="e">The close event.</param>
    private void ProcessClose(CloseEvent e)
    {
      // Repeated closes are ignored, so shutdown and Cleanup run only once whatever mix of
      // timeouts, errors and external closes arrives.
      if (State is Final) { return; }

      if (State is Closing) { return; }

      TraceDebug(Verbose, "M4554-14: close in state [" + State + "] reason " + e.Reason + " ...");
      SetState(new Closing()); 
    } // ..ProcessClose


    /// <summary>Processess the close exception statuc.</summary>
    /// <param name="e">The clean-up event.</param>
    private void ProcessCleanupCompleted(CleanupCompletedEvent e)
    {
      // CleanupCompletedEvent is expected only while Closing; in any other state it is reported.
      if (State is Closing)
      {
        // If CanClose is false the context stays in Closing and the machine is not disposed.
        if (CanClose)
        {
          // Final is set before the machine is disposed, so the state-change hooks, including the
          // timer clear, still run on a live machine.
          SetState(new Final());
          _machine.Dispose();
        } // ..if
      }
      else
      {
        ReportUnhandledEvent(e);
      } // ..ifelse
    } // ..ProcessExit


    /// <summary>Reports that a state-event combination is not handled.</summary>
    /// <param name="e">The event instance unhandled.</param>
    protected void ReportUnhandledEvent(Object e) 
    { 
       // Always logged, whatever the trace switches or DisableTrace say.
       Warning(true, "W3154-01: event [" + e + "] unhandled in state [" + State + "].");      
    } // ..ReportUnhandledEvent


    /// <summary>Controls raising assertion-fails by testing each state calling method before execution.</summary>
    /// <param name="inside">Determinds if we expect to be inside the state-machine or outside.</param>
    protected void ValidateEventProcessing(bool inside) 
    {
      // Throws when called from the wrong side of event processing.
      if(_machine.IsProcessing != inside)
        throw new InvalidOperationException("[" + this + "] must" + (inside ? "" : " not") +" be in event-processing.");      
    } // ..ValidateEventProcessing

    // =======================================================================================================================
    // =======================================================================================================================
  } // ..HttpContext010State
} // ..Implementation.Context
