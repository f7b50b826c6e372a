/*
 * Declares the state and event types that a derived SMTP client passes through its state machine,
 * together with the abstract members that subclass must supply. Every state is an object whose
 * runtime type identifies it. The states from Submission through Conclusion carry the
 * SubmitMessageEvent being served, so its waiter can be completed when the machine leaves them.
 * Each instance gets an id from a counter shared by all instances and shows it in ToString.
 * Logging helpers write only when the matching ClassTrace flag type is enabled.
 */
using Common;
using Communication.Diagnostics;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Threading;

namespace Communication.Client.SMTP.Implementation {
  public abstract partial class SmtpClient00Abstract : IDisposable {
    /// <summary>
    /// Counter shared by all instances of every subclass, incremented atomically in the constructor
    /// to produce _id.
    /// </summary>
    private static int _seed;
    /// <summary>
    /// Set once in the constructor: the first instance gets 1, the next 2, and so on. Used only to
    /// tell instances apart in log output.
    /// </summary>
    private readonly int _id;

    public abstract ICollection<string> Capabilities { get; }

    public abstract string HostName { get; set; }
    public abstract int Port { get; set; }
    public abstract IEnumerable<Exception> Errors { get; }
    public abstract bool IsSecure { get; }
    public abstract bool IsCredentialAvailable { get; }

    protected abstract void CheckServerCertificate(object argument);
    protected abstract void ProcessInitiateAuthentication(InitiateAuthenticationEvent e);
    protected abstract void ProcessWrite(WriteEvent e);
    protected abstract void ProcessReceive(ReceiveEvent e);
    protected abstract void ProcessSubmitMessage(SubmitMessageEvent e);
    protected abstract void ProcessConnectionClosed(ConnectionClosedEvent e);

    /// <summary>
    /// Builds a new DnsEndPoint from HostName and Port on each read, restricted to IPv4
    /// (InterNetwork), so later changes to either property take effect on the next connect.
    /// </summary>
    public virtual EndPoint ServerEndPoint => new DnsEndPoint(HostName, Port, AddressFamily.InterNetwork);

    #region Misc
    protected SmtpClient00Abstract() {
      // Interlocked.Increment makes instances built concurrently on different threads still get
      // distinct ids.
      _id = Interlocked.Increment(ref _seed);
    }

    protected bool Verbose => ClassTrace.IsTraceEnabled(typeof(SmtpClientVerboseTraceFlag));

    /// <summary>
    /// Verbose implies warnings, so enabling the verbose flag alone also turns on Warning output.
    /// </summary>
    protected bool ShowWarnings => Verbose || ClassTrace.IsTraceEnabled(typeof(SmtpClientWarningsTraceFlag));

    protected bool ShowState => ClassTrace.IsTraceEnabled(typeof(SmtpClientStateTraceFlag));

    protected bool ShowEvents => ClassTrace.IsTraceEnabled(typeof(SmtpClientEventsTraceFlag));

    protected bool ShowIO => ClassTrace.IsTraceEnabled(typeof(SmtpClientIOTraceFlag));

    protected bool ShowAPI => ClassTrace.IsTraceEnabled(typeof(SmtpClientAPITraceFlag));

    public override string ToString() {
      // Yields the runtime type name plus the id, for example "SmtpClient(3)" for the third
      // instance created.
      return $@"{GetType().Name}({_id})";
    }

    protected void TraceAPI(string message) {
      if (ShowAPI) {
        // {0,-30} left-aligns the instance name in a 30-character column so the API messages line
        // up.
        Log.Debug("[{0,-30}] {1}", this, message);
      }
    }

    /// <summary>
    /// Written at status severity, and only when verbose tracing is on; data may be null.
    /// </summary>
    protected void Status(string message, object data = null) {
      if (Verbose) {
        Log.CreateDebug()
        .WithSeverity(LogSeverity.status)
        .WithHeader(message)
        .WithData(data)
        .Submit();
      }
    }

    protected void Warning(string message, object data = null) {
      if (ShowWarnings) {
        Log.CreateWarning()
        .WithHeader(message)
        .WithData(data)
        .Submit();
      }
    }

    #endregion

    /// <summary>
    /// Standard dispose pattern: the subclass releases resources in Dispose(bool), and finalization
    /// is suppressed afterwards.
    /// </summary>
    public void Dispose() {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    protected abstract void Dispose(bool disposing);

    protected abstract class StateBase {
      public override string ToString() => GetType().Name;
    }

    protected abstract class Connecting : StateBase {
    }

    /// <summary>
    /// Holds the submit event for the whole message transaction; Error stays null on success, so
    /// the event is completed with null when the machine leaves the active states.
    /// </summary>
    protected abstract class ActiveStateBase : StateBase {
      public readonly SubmitMessageEvent E;

      public Exception Error { get; private set; }

      public ActiveStateBase(SubmitMessageEvent e) {
        E = e;
      }

      /// <summary>
      /// Only records the error. Completing the event happens separately, when the state machine
      /// moves to a non-active state.
      /// </summary>
      public void SetError(Exception error) {
        Error = error;
      }
    }

    protected abstract class Authentication : StateBase {
    }

    #region States
    protected class Initial : StateBase {
    }

    protected class ResolvingHost : Connecting {
    }

    protected class ConnectingSocket : Connecting {
    }

    protected class Connected : StateBase {
    }

    protected class Failed : StateBase {
      /// <summary>
      /// Exception that put the client into this state, as passed to the constructor.
      /// </summary>
      public readonly Exception Error;

      public Failed(Exception ex) {
        Error = ex;
      }
    }

    protected class ReadPrompt : StateBase {
    }

    protected class InquiryCapabilities : StateBase {
    }

    protected class EnableSecurity : StateBase {
    }

    protected class AuthenticateUser : Authentication {
    }

    protected class AuthenticatePassword : Authentication {
    }

    protected class Ready : StateBase {
    }

    protected class Submission : ActiveStateBase {
      public int Index;

      public Submission(SubmitMessageEvent e) : base(e) {
        // -1 marks that MAIL FROM has not been sent yet; 0 and above index the next recipient.
        Index = -1;
      }
    }

    protected class Transmission : ActiveStateBase, INotifyWriteCompletionRequested {
      /// <summary>
      /// Read buffer reused for every chunk taken from the message content stream.
      /// </summary>
      public readonly byte[] Buffer;
      /// <summary>
      /// Dot-escaping line position, kept between chunks so a line start that falls on a chunk
      /// boundary is still detected (0 line start, 1 after CR, 2 inside a line).
      /// </summary>
      public int state;

      public Transmission(Submission s) : base(s.E) {
        Buffer = new byte[231];
      }
    }

    protected class Conclusion : ActiveStateBase {
      /// <summary>
      /// Passes the same submit event along, so the final reply to DATA can complete it.
      /// </summary>
      public Conclusion(Transmission s) : base(s.E) {
      }
    }

    protected class TerminatingAbnormally : StateBase {
      public readonly Exception Error;
      public TerminatingAbnormally(Exception ex) { Error = ex; }
    }

    protected class Closing : StateBase {
    }

    protected class Final : StateBase {
    }
    #endregion

    #region Smtp Events
    protected abstract class SmtpClientEvent {
      public override string ToString() => GetType().Name;
    }

    /// <summary>
    /// Derives from WaitableEvent so the thread that queued the event can wait for it to complete.
    /// </summary>
    protected abstract class SmtpClientWaitableEvent : WaitableEvent {
      public override string ToString() => GetType().Name;
    }

    /// <summary>
    /// Completes an async operation.
    /// </summary>
    protected abstract class AsyncResultEvent : SmtpClientEvent {
      public readonly IAsyncResult AR;

      public AsyncResultEvent(IAsyncResult ar) {
        AR = ar;
      }
    }

    protected class ConnectEvent : SmtpClientWaitableEvent { }

    protected class ConnectionReadyEvent : SmtpClientEvent { }

    protected class ConnectionClosedEvent : SmtpClientEvent { }

    protected class ResolveBeginEvent : SmtpClientEvent { }

    protected class SwitchToSecureEvent : SmtpClientEvent { }

    protected class SecurityEnabledEvent : SmtpClientEvent { }

    protected class ReceiveEvent : SmtpClientEvent { }

    protected class SentEvent : SmtpClientEvent { }

    protected class CloseEvent : SmtpClientWaitableEvent { }

    /// <summary>
    /// Both arguments are required; a null stream or null parameters throws ArgumentNullException
    /// before anything is queued.
    /// </summary>
    protected class SubmitMessageEvent : SmtpClientWaitableEvent {
      public readonly Stream Content;
      public readonly SmtpMessageParameters Parameters;

      public SubmitMessageEvent(Stream content, SmtpMessageParameters p) {
        Content = content ?? throw new ArgumentNullException();
        Parameters = p ?? throw new ArgumentNullException();
      }
    }

    protected class ReadCompleteEvent : AsyncResultEvent {
      public ReadCompleteEvent(IAsyncResult ar) : base(ar) { }
    }

    protected class WriteEvent : SmtpClientEvent { }

    protected class WriteCompleteEvent : AsyncResultEvent {
      public WriteCompleteEvent(IAsyncResult ar) : base(ar) { }
    }

    protected class ResponseReceivedEvent : SmtpClientEvent {
      public readonly int Status;
      /// <summary>
      /// Reply status and the reply's remaining text, stored exactly as given to the constructor.
      /// </summary>
      public readonly string Remainder;

      public ResponseReceivedEvent(int status, string message) {
        Status = status;
        Remainder = message;
      }
    }

    protected class InitiateAuthenticationEvent : SmtpClientEvent {
    }

    protected class ErrorEvent : SmtpClientEvent {
      /// <summary>
      /// Carries the exception to ProcessError, which decides whether the client terminates or
      /// returns to Ready.
      /// </summary>
      public readonly Exception Error;

      public ErrorEvent(Exception error) {
        Error = error;
      }
    }
    #endregion
  }
}
