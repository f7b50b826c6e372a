using System; 
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Web;
using System.Threading;
using System.Security.Cryptography.X509Certificates;

using Common;
using Common.Stateful;
using Common.Statistics; 
using Communication.Diagnostics; 
using Communication.Interfaces.HTTP; 
using Communication.Server.HTTP.Abstract; 
using Communication.Server.HTTP.Readers; 

namespace Communication.Server.HTTP.Implementation.Context 
{
  /// <summary>Defines the common abstract layer for a <b>HTTP</b> transaction.</summary>
  public abstract partial class HttpContext000Abstract : HttpContextLocal, IHttpContextToResponse
  {
    #region Event-based state machine / +HttpContextStateMachine


    /// <summary>Defines the (state/event machine) internal states.</summary>
    protected abstract class IoState
    {
      /// <summary>Formats the instance as a text that is localizable.</summary>
      /// <returns>A displayable format for state instance.</returns>
      public override string ToString() { return GetType().Name; } 
    }


    /// <summary>Defines the initial state of a context.</summary>
    protected class Initial : IoState { }

    /// <summary>Defines an interim state while we are 'waiting to start'.</summary>
    protected class Starting : IoState { }

    /// <summary>Indicated security negotiation has been completed.</summary>
    protected class SecurityEstablished : IoState { }

    ///<summary>Waiting to read a request.</summary>
    protected class ReadHeader : IoState, IShouldReceive { }

    ///<summary>Waiting to read a request.</summary>
    protected class ReadContent : IoState, IShouldReceive, ICanExecute { }

    /// <summary>Headers have been read - now keep-alive and wait for more ...</summary>
    protected class KeepAlive : IoState, IShouldReceive { }

    ///<summary>Callback has been invoked - executing.</summary>
    protected class Executing : IoState, ICanExecute, IShouldReceive, ICanSend { }

    ///<summary>Waiting to write a response.</summary>
    protected class WriteHeader : IoState, ICanSend { }

    ///<summary>Waiting to write a response.</summary>
    protected class WriteContent : IoState, ICanSend { }

    /// <summary>The requested transaction has completed.</summary>
    protected class Completed : IoState { }

    /// <summary>Defines the re-cycling state.</summary>
    protected class RawMode : IoState, IShouldReceive, ICanSend { }  

    /// <summary>Processing in cleanup.</summary>
    protected class Closing : IoState, IShutdown { }

    /// <summary>Closing down - nothing more to do</summary>
    protected class Final : IoState, IShutdown { }


    /// <summary>Defines the internal event and communication base for communication with a context-object.</summary>
    /// <summary>Handles the flow of thru the processing pipeline.</summary>
    protected abstract class HttpContextEventBase
    {
      /// <summary>Formats the instance as a text that is localizable.</summary>
      /// <returns>A displayable format for state instance.</returns>
      public override string ToString() { return GetType().Name; }
    } // ..HttpContextEventBase


    /// <summary>Defines an initial start.</summary>
    protected class StartEvent : HttpContextEventBase { }

    /// <summary>Defines an intial start with security negotiation.</summary>
    protected class SecurityStartEvent : HttpContextEventBase { }

    /// <summary>Defines the event when a request has been completed.</summary>
    protected class RequestCompleteEvent : HttpContextEventBase { }

    /// <summary>Defines the event when a keep-alive timeout event.</summary>
    protected class TimeoutEvent : HttpContextEventBase { }

    /// <summary>Defines the starting event from within the NetStream thread</summary>
    protected class ReceiveStartEvent : HttpContextEventBase { }

    /// <summary>Defines the event when a a complete request has been processed.</summary>
    protected class ReceiveProcessEvent : HttpContextEventBase { }


    /// <summary>Defines the event when the executing thread is started</summary>
    protected class ExecuteRunEvent : HttpContextEventBase { } 

    /// <summary>Defines the event when the executing thread need to continue operating.</summary> 
    protected class ExecuteContinueEvent : HttpContextEventBase { }
 
    /// <summary>Defines the event when the executing thread has completed.</summary>
    protected class ExecuteCompletedEvent : HttpContextEventBase { }

    /// <summary>Defines the event when teh transaction is getting wrapped up.</summary>
    protected class TransactionCompletedEvent : HttpContextEventBase { }

    /// <summary>Defines the state event when the transaction is completed.</summary>
    protected class EndTransactionEvent : HttpContextEventBase { }
    
 
    /// <summary>Defines the event that triggers continuation of a web-socket service.</summary>
    protected class ResponseDeliveredEvent : HttpContextEventBase { }

    /// <summary>Defines the event that causes a connection to close after the test of the request.</summary>
    protected class SetCloseAfterEvent : HttpContextEventBase { }

    /// <summary>Defines the event when a close is signaled from outside.</summary>
    protected class CloseEvent : HttpContextEventBase
    {
      /// <summary>Constructs an instance.</summary>
      /// <param name="reason">The reason for closing.</param>
      public CloseEvent(object reason) { Reason = reason; }
      /// <summary>Gets the close reason.</summary>
      public readonly object Reason;
      /// <summary>Formats the instance as a text that is localizable.</summary>
      /// <returns>A displayable format for state instance.</returns>
      public override string ToString() { return base.ToString() + "(" + (Reason != null ? Reason.ToString() : null) + ")"; } 
    }

    /// <summary>Defines the event when cleanup has ben completed.</summary>
    protected class CleanupCompletedEvent : HttpContextEventBase { } 


    /// <summary>Defines the event for a recoverable error.</summary>
    protected class ErrorEvent : HttpContextEventBase
    {
      /// <summary>Constructs an instance.</summary>
      /// <param name="ex">The exception that caused the error.</param>
      public ErrorEvent(Exception ex) { Error = ex; }
      /// <summary>Gets the error exception.</summary>
      public readonly Exception Error;
      /// <summary>Formats the instance as a text that is localizable.</summary>
      /// <returns>A displayable format for state instance.</returns>
      public override string ToString() { return base.ToString() + "(" + Error.GetType().Name + ")"; }
    }

    /// <summary>Defines the event for an error when calling execute.</summary>
    protected class ExecuteErrorEvent : ErrorEvent { public ExecuteErrorEvent(Exception ex) : base(ex) { } }  

    /// <summary>Defines the even for a terminal error.</summary>
    protected class TerminalErrorEvent : ErrorEvent { public TerminalErrorEvent(Exception ex) : base(ex) { } }

 
    /// <summary>Defines a raw i/o event.</summary>
    protected abstract class IoEvent : WaitableEventTask<int>
    {
      /// <summary>Constructs an instance.</summary>
      /// <param name="buffer">The I/O parameters.</param>
      protected IoEvent(ArraySegment<byte> buffer) { Buffer = buffer; }

      /// <summary>Gets the event description.</summary>
      public override string ToString() { return GetType().Name; }

      /// <summary>The I/O buffer parameters.</summary>
      public ArraySegment<byte> Buffer;
    }


    /// <summary>Defines the event that start responding.</summary>
    protected class SendStartEvent : HttpContextEventBase { }

    /// <summary>Defines an operation event.</summary>
    protected class SendBeginEvent : IoEvent
    {
      /// <summary>Constructs an instance.</summary>
      /// <param name="buffer">The I/O parameters.</param>
      public SendBeginEvent(ArraySegment<byte> buffer) : base(buffer) { }      
    }


    /// <summary>Defines the overlapped I/O operation event.</summary>
    protected class ReceiveCompleteEvent : HttpContextEventBase
    {
      /// <summary>Constructs an instance.</summary>
      /// <param name="ar">The async and execution results.</param> 
      public ReceiveCompleteEvent(IAsyncResult ar) { AR = ar; }
      /// <summary>Gets the I/O result.</summary>
      public readonly IAsyncResult AR;
    }

    /// <summary>Defines the event for procoeol upgrade.</summary>
    protected class ProtocolUpgradeEvent : WaitableEventTask<int>
    {
      /// <summary>Constructs an instance.</summary>
      /// <param name="ws">The protocal handler instance.</param>
      /// <param name="rsparam">The generic protocol-service parameter.</param>
      public ProtocolUpgradeEvent(IRawSocketService ws, object rsparam)
      {
        // The event only carries the service and its parameter to whichever handler switches the
        // connection over; nothing here acts on them.
        Service = ws;
        Parameter = rsparam;
      }

      /// <summary>Gets the event description.</summary>
      public override string ToString() { return GetType().Name; }

      /// <summary>Gets HTTP-protocol for this provider.</summary>
      public object  Parameter { get; }

      /// <summary>Gets Chat-protocol for this provider.</summary>
      public IRawSocketService Service { get; } 
    }


    /// <summary>Defines the event when the service is no longer acquired.</summary>
    protected class ProtocolSwitchEvent : HttpContextEventBase { }

    /// <summary>Define internal events that trigger state changes (NOTE: 1 to't the same as QEvents)</summary>
    protected enum Event
    {
      /// <summary>Indicates we shoul receive/summary now.</summary>
      RequestHiWater,
      /// <summary>Indicates we are free to receive request.</summary>
      RequestLowWater,

      /// <summary>Indicates the user wants ti process the REQUEST.</summary>
      ExecuteInitiate,
      /// <summary>Indicates that delegate is being dispatched.</summary>
      ExecuteSchedule,
      /// <summary>Indicates that we can't accept anymore executions.</summary>
      ServerBusy,
      /// <summary>Indicates a connection-idlse timeout -> shut it down.</summary>
      IdleTimeout,
      /// <summary>Declare we are going to be async on execute.</summary>
      ExecuteAsyncStart,
      /// <summary>We are waiting for execute to release us.</summary>
      ExecuteAsyncWait,
    } // ..Event
    #endregion
    // ===================================================================================================================


    private static int _seqseed; 
    /// <summary>
    /// Counts requests on this connection only, starting from zero for each new context;
    /// GetNextRequestID hands out 1, 2, 3 and so on.
    /// </summary>
    private         int _requestsequence; // per-connection request counter
    /// <summary>
    /// Set once in the constructor from the shared seed and returned by ID, so every context in the
    /// process gets its own number.
    /// </summary>
    private         int _sequence;        // unique sequence indentifier

    /// <summary>Constructs an instance.</summary>
    protected HttpContext000Abstract()
    {
      // The seed is static and contexts may be built on several threads, so the increment must be
      // atomic to keep IDs distinct; the first context gets 1.
      _sequence = Interlocked.Increment(ref _seqseed);
    }

    /// <summary>Gets for the internal Q processed request.</summary>
    protected abstract HttpLocalRequest Q { get; }
     
    /// <summary>Gets for the internal S processed response.</summary>
    protected abstract HttpLocalResponse R { get; }

    /// <summary>Handles the actual Q-lookup for the public get property to allow for delayed state init.</summary>
    public override HttpRequestBase Request { get { return Q; } }
  
    /// <summary>Handles the actual S-lookup for the public get property to allow for delayed state init.</summary>
    public override HttpServerUtilityBase Server { get { return S; } }

    /// <summary>Gets the unqiue context identifer.</summary>
    public sealed override int ID { get { return _sequence; } }
     
      
    /// <summary>EndPoint for the client node.</summary>
    public override EndPoint ClientIP { get { return Client.Client.RemoteEndPoint; } }
    /// <summary>EndPoint for the server.</summary>
    public override EndPoint ServerIP { get { return Client.Client.LocalEndPoint; } }      

    /// <summary>Gets the client TCP accept interface.</summary>
    public abstract TcpClient Client { get; }
    /// <summary>Gets or sets if request trace is disabled for server/host (logging disabled).</summary>
    public abstract bool DisableTrace { get; }
    /// <summary>Gets or sets if performance monitoring is to be disabled for this request.</summary>
    public virtual  bool DisablePerformanceMonitoring { get; }

    /// <summary>Gets the duration so far.</summary>
    public abstract double Duration { get; }
 
    /// <summary>Gets for the current request-reader instance.</summary>
    public abstract HttpRequestReader Reader { get; }
    /// <summary>Gets if the content reader has been entered completely.</summary>
    protected abstract bool IsContentReaderCompleted { get; }
    /// <summary>Gets if protocol switching is taking place.</summary>
    protected abstract bool IsProtocolSwitching { get; }

    /// <summary>Gets for the I/O interface.</summary>
    public abstract Stream IO { get; }

    /// <summary>Gets if close should be invoked for request completed.</summary>
    protected virtual bool CanClose { get { return true; } }
    /// <summary>Gets if connection-close is required after write operation.</summary>
    protected abstract bool ShouldCloseConnection { get; }
    /// <summary>Gets a consolidated object that represents the originating orgination.</summary>
    public abstract HttpServerClientInfo Info { get; }

    /// <summary>Gets if if execute operations are considers saturated (high-watermark).</summary>
    protected abstract bool IsHiWater { get; }
    /// <summary>Gets if this instance is executing over a secure socket.</summary>
    public abstract bool IsSecure { get; }
    /// <summary>Queues the given instance to th event-machine.</summary>
    /// <typeparam name="E">Specifies the event type.</typeparam>
    /// <param name="e">The event instance.</param>
    /// <returns>The value of the parameter.</returns>
    protected abstract E QueueEvent<E>(E e);
    
    /// <summary>Enables/disbles idle-timer.</summary>
    /// <param name="enable">Indicates to eenable/disable idle timer.</param>
    protected abstract void EnableIdleTimer(bool enable);

    /// <summary>Initiates a new receiving request.</summary>
    protected abstract void StartRequest();
    /// <summary>Initiates a new response.</summary>
    protected abstract void StartResponse();
    /// <summary>Preparesthe reader to receive.</summary>
    protected abstract bool IsReadyToReceive();

    /// <summary>Invokes the execute and submits the result in the les overlapping event queue.</summary>
    protected abstract void OnExecuteInitiate();

    /// <summary>Sets a flag that we are doing an asynchroous operation.</summary>
    protected abstract void OnExecuteAsyncStarted();
    /// <summary>This is the thread where execution is compled - we are waiting for the release</summary>
    protected abstract void OnExecuteAsyncWait();

    /// <summary>Invokes the execute and submits the result in the les overlapping event queue.</summary>
    protected abstract void OnExecuteCompleted();
    /// <summary>Runs from the execute-delegate and need to report an error.</summary>
    /// <param name="error">The calming exception.</param>
    protected abstract void OnExecuteError(Exception error);
    /// <summary>Gives an implementation a chance to translate an error if needed.</summary>
    /// <param name="ex">The current error (as a ref parameter).</param>
    /// <returns>Returns true if the error has been landed.</returns>
    protected abstract bool OnTranslateError(ref Exception ex);

    /// <summary>Uses as a pointer to the next delegate in the execution chain (continue).</summary>
    protected abstract void OnExecuteContinue();

    /// <summary>Invokes the data-send and submits the result in the les overlapping event queue.</summary> 
    protected abstract void OnSendComplete();
    /// <summary>Runs at the transaction is complete and implements a full cleanup + renew [blocking].</summary>
    protected abstract void OnTransactionCompleted();
    /// <summary>Starts the cleanup off and will flip over to the Cleanup State.</summary>
    protected abstract void Cleanup();

    /// <summary>Acquires the I/O stream by reading from the client end-point interface - we cannot "un-acquire" after this!</summary>
    protected abstract void AcquireIOStream();
    /// <summary>Swithces from the http-catcher to the web-chat protocol.</summary>
    /// <param name="s">The switched I/O NetStream reference.</param>
    protected abstract void SwitchToIOStream(Stream s);


    /// <summary>Access to service verbose setting.</summary>
    protected bool Verbose { get { return S.Verbose; } }
    /// <summary>Show event log-messages for capturedEvent trace enabled.</summary>
    protected bool ShowEvents { get { return ClassTrace.IsTraceEnabled(typeof(HttpContextEventsTraceFlag)); } }
    /// <summary>Show state log-messages for captured trace enabled.</summary>
    protected bool ShowState { get { return ClassTrace.IsTraceEnabled(typeof(HttpContextStateTraceFlag)); } }

    /// <summary>Show message-headers for captured trace enabled.</summary>
    internal bool ShowHeaders { get { return ClassTrace.IsTraceEnabled(typeof(HttpServerHeadersTraceFlag)); } }
    /// <summary>Show data messages DATA trace is enabled.</summary>
    internal bool ShowData { get { return ClassTrace.IsTraceEnabled(typeof(HttpServerDataTraceFlag)); } }
    /// <summary>Show I/O messages I/O trace is enabled.</summary>
    internal bool ShowIO { get { return ClassTrace.IsTraceEnabled(typeof(HttpServerIOTraceFlag)); } }
    /// <summary>Show semantic messages semantic trace is enabled.</summary>
    internal bool ShowSummary { get { return ClassTrace.IsTraceEnabled(typeof(HttpServerSummaryTraceFlag)); } }
    /// <summary>Show summary messages related to request reading returned data.</summary>
    internal bool ShowContext { get { return ClassTrace.IsTraceEnabled(typeof(HttpServerContextTraceFlag)); } }
    /// <summary>Show timer messages (always off).</summary>
    internal bool ShowTimers { get { return false; } }
    /// <summary>Show certificate-wiring messages related to SSL negotiation.</summary>
    internal bool ShowCertificates { get { return ClassTrace.IsTraceEnabled(typeof(HttpServerCertificatesTraceFlag)); } }
    /// <summary>Show warning messages (verbose or show warning).</summary>
    internal bool ShowWarnings { get { return (Verbose || ClassTrace.IsTraceEnabled(typeof(HttpServerVerboseTraceFlag))) || ClassTrace.IsTraceEnabled(typeof(HttpServerWarningsTraceFlag)); } }
     

    /// <summary>Generates a debut-message.</summary>
    /// <param name="condition">The padding level.</param>
    /// <param name="message">The message.</param>
    /// <param name="data">The attached data.</param>
    protected void TraceDebug(bool condition, string message, params object[] data)
    {
      // Checks the condition before the log entry is built, so a disabled trace costs no
      // formatting.
      if (condition)
        Log.CreateDebug().WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();      
    }

    /// <summary>Generates a debut-message.</summary>
    /// <param name="message">The message.</param>
    /// <param name="data">The attached data.</param>
    private void TraceIO(string message, params object[] data) 
    {
      // Goes through the I/O trace switch, so these messages appear only while that switch is on.
      TraceDebug(ShowIO, message, data);    
    }



    /// <summary>Generates a warning-message.</summary>
    /// <param name="message">The message.</param>
    /// <param name="data">The attached data.</param>
    protected void Warning(string message, params object[] data)
    {
      // Logs when the context or warning trace is on and the server has not disabled tracing;
      // DisableTrace always wins over the switches.
      Warning((ShowContext || ShowWarnings) && !DisableTrace, message, data);    
    }

    /// <summary>Generates a warning-message.</summary>
    /// <param name="condition">The padding level.</param>
    /// <param name="message">The message.</param>
    /// <param name="data">The attached data.</param>
    protected void Warning(bool condition, string message, params object[] data)
    {
      // Callers that pass true log whatever the trace switches and DisableTrace say, as
      // ReportUnhandledEvent does.
      if (condition)
        Log.CreateWarning().WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
    }



    /// <summary>Generates a context packet.</summary>
    /// <returns>Returns a length limited info instance.</returns>
    protected HttpContextInformation GetContextInformation()
    {
      // Copies only the endpoints, method and path, so the result stays small whatever the request
      // holds.
      HttpContextInformation lim = new HttpContextInformation();       
      // The null-conditionals leave the address null when the socket or its endpoint is missing,
      // for example after the socket is gone, rather than throwing.
      lim.LocalAddress  = Client.Client?.LocalEndPoint?.ToString();
      lim.RemoteAddress = Client.Client?.RemoteEndPoint?.ToString();
      // Reads Q without a null check, so this must only be called once the request object exists.
      lim.HttpMethod    = Q.HttpMethod;
      lim.VirtualPath   = Q.Path;
      return lim;
    } // ..GetContextInformation
      

    /// <summary>Gets the next request sequnence ID.</summary>
    /// <returns>A unique request identifier for response correlation.</returns>
    internal int GetNextRequestID() { return Interlocked.Increment(ref _requestsequence); }
  
    /// <summary>Call this method to initiate a response.</summary>
    void IHttpContextToResponse.InitiateSending() { QueueEvent(new SendStartEvent()); }

    /// <summary>Abstract Protected Override ..Event/state implementation..</summary>
    #region Overriding methods.
     
    /// <summary>Gives a derived a chance to respond to a completion (debug info).</summary>
    protected virtual void OnEnterCompleted() { }

    /// <summary>Gives a derived a chance to respond to leaving the executing state.</summary>
    protected virtual void OnLeaveExecute() { }

    /// <summary>Gives a derived a chance to respond to preparing for keep alive.</summary>
    protected virtual void EnterKeepAlive() { }

    /// <summary>Gives a derived a chance to respond to leaving the writing content state.</summary>
    protected virtual void LeaveWriteContent() { }
    #endregion // ..Protoected Overriding methods.
    // ==================================================================================================


    /// <summary> - - - Performance Monitor Code - - - </summary> 
    #region Performance Monitoring

    /// <summary>Define the HTTP result-code performance event key base use when a event is triggered/.</summary>
    private const string PerformanceEventPrefix = "Server.HTTP.Session.";

    /// <summary>Intiializes the performance monitor state on new requests.</summary>
    /// <param name="keys">The hierarchy-keys to events.</param>
    /// <returns>The initialized performance event.</returns>
    protected PerformanceEvent CreatePerformanceEvent(params string[] keys)
    {
      // Stays null when monitoring is disabled; the two helpers below accept that null, so callers
      // need not check.
      PerformanceEvent perfEvent = null;

      if (!DisablePerformanceMonitoring)
      {
        // Prefixes every key, so "Get" becomes "Server.HTTP.Session.Get"; keys passed to
        // PerformanceEventAddKey get the same prefix.
        keys = keys.Select(k => PerformanceEventPrefix + k).ToArray();
        perfEvent = new PerformanceEvent(keys);
        // Each created event counts as one occurrence.
        perfEvent.NumberOfEvents = 1;
      } // ..ifelse
      return perfEvent;
    } // ..CreatePerformanceEvent

    /// <summary>Clears the current state inside the performance event.</summary>
    /// <remarks>Must be called when used in a "using" statement.</remarks>
    protected PerformanceEvent ClearPerformanceEvent(PerformanceEvent perfevent)
    {
      // Null is allowed here because CreatePerformanceEvent returns null when monitoring is
      // disabled.
      if(perfevent != null)
        perfevent.Dispose();
      // Always returns null so the caller can write field = ClearPerformanceEvent(field) and not
      // dispose the same event twice.
      return null;
    } // ..ClearPerformanceEvent

    /// <summary>Adds a perfrmance event with hard-coded 'key'-prefix.</summary>
    /// <param name="key">The descriptive hierarchy to add.</param>
    protected void PerformanceEventAddKey(PerformanceEvent perfevent, string key)
    {
      // A null event means monitoring is disabled, so the key is dropped.
      if (perfevent != null)
        perfevent.AddEventKey(PerformanceEventPrefix + key);
    }

    #endregion
  } // ..HttpContext000Abstract
} // ..Implementation.Context
