/*
 * Forms the base layer of an HTTP server. It holds the configuration properties, logging helpers
 * switched by class-trace flags, empty virtual hooks for derived layers, and the nested state and
 * event types that a derived state machine consumes. Location builds the base URL from the
 * certificate, host name or address, and port. Abstract members leave the endpoint, certificate,
 * counters, current state and the start and stop logic to subclasses. Some events derive from
 * WaitableEvent through HttpServerWaitableEvent, while the rest derive from the plain
 * HttpServerEvent.
 */
using Common;
using System;
using System.Net;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using System.Web;

using Communication.Interfaces;
using Communication.Interfaces.HTTP;
using Communication.Server.HTTP.Abstract;
using Communication.Server.HTTP.Data;
using Communication.Diagnostics;

namespace Communication.Server.HTTP.Implementation.Server
{
	public abstract class HttpServer00Abstract : HttpServerUtilityBase, IServerServiceControl
	{
		public IPAddress Address { get; set; }
		public int Port { get; set; }
		public bool EnableLogging { get; set; }
		public bool EnableListenerPortRetry { get; set; }
		public IHttpResponseFormatter ResponseFormatter { get; protected set; }
		/// <summary>
		/// True only while the current state object is a Running instance, so Starting, PortWait
		/// and every other state report false.
		/// </summary>
		public bool IsRunning => State is Running;

		public string HostName { get; set; }
		public string Location => GetLocation();
		public string LogDirectory { get; set; }
		public bool RequireClientCertificate { get; set; }
		public bool UseIP4EndPoint { get; set; }
		public bool UseCertificateReload { get; set; }

		#region HTTP server debugging
		/// <summary>
		/// Each read queries ClassTrace again instead of caching the flag, and ShowWarnings is also
		/// on whenever Verbose is on.
		/// </summary>
		public virtual bool Verbose => ClassTrace.IsTraceEnabled(typeof(HttpServerVerboseTraceFlag));
		public virtual bool ShowWarnings => Verbose || ClassTrace.IsTraceEnabled(typeof(HttpServerWarningsTraceFlag));
		protected virtual bool ShowState => ClassTrace.IsTraceEnabled(typeof(HttpServerStateTraceFlag));
		protected virtual bool ShowEvents => ClassTrace.IsTraceEnabled(typeof(HttpServerEventsTraceFlag));

		public bool DisableTrace { get; set; }

		/// <summary>
		/// The endpoint is appended in parentheses only when it exists. The same text fills the
		/// 30-wide column in Trace headers.
		/// </summary>
		public override string ToString() => GetType().Name + (EndPoint == null ? "" : "(" + EndPoint?.ToString() + ")");

		protected void Trace(string message) => Trace(Verbose, message);

		/// <summary>
		/// Nothing is logged unless condition is true. The data array goes to WithData unchanged,
		/// and the one-argument overload passes Verbose as the condition.
		/// </summary>
		protected void Trace(bool condition, string message, params object[] data)
		{
			if(condition) Log.CreateDebug().WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
		}

		/// <summary>
		/// Logged at network severity, and only when Verbose is on.
		/// </summary>
		protected void Status(string message) { if(Verbose) Log.Create(LogSeverity.network).WithHeader("{0}", message).Submit(); }

		protected void Warning(string message, params object[] data) { Warning(ShowWarnings, message, data); }

		protected void Warning(bool condition, string message, params object[] data)
		{
			if(condition) Log.CreateWarning().WithHeader(message).WithData(data).Submit();
		}

		/// <summary>
		/// Throws ApplicationException when expression is false, using the default message if
		/// message is null.
		/// </summary>
		protected static void Check(bool expression, string message = null)
		{
			if(!expression) throw new ApplicationException(message ?? "E4992-10: HTTP server check.");
		}

		#endregion

		#region Extensibility

		protected virtual void OnBeforeStart() { }

		protected virtual void OnAfterStart() { }

		protected virtual void OnContextCreated(HttpContextLocal context) { }

		/// <summary>
		/// The base returns null. Derived classes override this to produce a result for a client
		/// certificate.
		/// </summary>
		protected virtual CertificateValidationResult OnValidateClientCertificate(CertificateValidationParameters p) => null;
		#endregion

		private string GetLocation()
		{
			StringBuilder s = new StringBuilder();
			s.Append(ServerCertificate == null ? "http" : "https");
			s.Append("://");
			s.Append(HostName ?? Address?.ToString());
			if(0 < Port) s.Append(":" + Port.ToString());
			s.Append("/");
			return s.ToString();
		}
		/// <summary>
		/// States carry no data apart from Failed and are told apart by their type. ToString gives
		/// the type name that the trace lines print.
		/// </summary>
		protected abstract class StateBase
		{
			#region HTTP server debugging
			public override string ToString() => GetType().Name;
			#endregion
		}

		protected class Initial : StateBase
		{
			public Initial() { }
		}

		protected class Starting : StateBase
		{
			public Starting() { }
		}

		protected class PortWait : StateBase
		{
			public PortWait() { }
		}

		protected class Running : StateBase
		{
			public Running() { }
		}

		protected class Stopped : StateBase
		{
			public Stopped() { }
		}

		/// <summary>
		/// Keeps the exception that caused the failure so it stays available after the transition.
		/// </summary>
		protected class Failed : StateBase
		{
			public Exception Error { get; }

			public Failed(Exception error)
			{
				Error = error;
			}
		}

		protected class Disposing : StateBase
		{
			public Disposing() { }
		}

		protected class Final : StateBase
		{
			public Final() { }
		}
		/// <summary>
		/// Base for events that do not derive from WaitableEvent. ToString gives the type name for
		/// event logging.
		/// </summary>
		protected abstract class HttpServerEvent
		{
			#region HTTP server debugging
			public override string ToString() => GetType().Name;
			#endregion
		}

		protected abstract class HttpServerWaitableEvent : WaitableEvent
		{
			#region HTTP server debugging
			public override string ToString() => GetType().Name;
			#endregion
		}

		protected class StartEvent : HttpServerWaitableEvent
		{
			public StartEvent() { }
		}

		protected class StartupCompletedEvent : HttpServerEvent
		{
			public StartupCompletedEvent() { }
		}

		protected class StopEvent : HttpServerEvent
		{
			public StopEvent() { }
		}

		/// <summary>
		/// Carries a path and its handler so the state machine can record the mapping while it
		/// processes the event.
		/// </summary>
		protected class AddHandlerMappingEvent : HttpServerWaitableEvent
		{
			public readonly string Path;
			public readonly object Handler;

			public AddHandlerMappingEvent(string path, object routehandler)
			{
				Path = path;
				Handler = routehandler;
			}
		}

		/// <summary>
		/// Results is a public mutable field, left empty at construction for the processing side to
		/// fill.
		/// </summary>
		protected class GetHandlerMappingsEvent : HttpServerWaitableEvent
		{
			public HttpHandlerMapping[] Results;
			public GetHandlerMappingsEvent() { }
		}

		protected class ListenerPortOccupiedEvent : HttpServerEvent
		{
			public ListenerPortOccupiedEvent() { }
		}

		protected class ListenerRetryEvent : HttpServerEvent
		{
			public ListenerRetryEvent() { }
		}

		protected class AcceptBeginEvent : HttpServerEvent
		{
			public AcceptBeginEvent() { }
		}

		/// <summary>
		/// Holds the IAsyncResult of a finished accept so the processing side can complete it.
		/// </summary>
		protected class AcceptCompleteEvent : HttpServerEvent
		{
			public readonly IAsyncResult AR;

			public AcceptCompleteEvent(IAsyncResult ar)
			{
				AR = ar;
			}
		}

		/// <summary>
		/// Carries an accepted TcpClient to be dispatched.
		/// </summary>
		protected class ClientDispatchEvent : HttpServerEvent
		{
			public TcpClient Client { get; }

			public ClientDispatchEvent(TcpClient client)
			{
				Client = client;
			}
		}

		protected class UnRegisterContextEvent : HttpServerEvent
		{
			public readonly HttpContextLocal Context;

			public UnRegisterContextEvent(HttpContextLocal context)
			{
				Context = context;
			}
		}

		protected class ErrorEvent : HttpServerEvent
		{
			public Exception Error { get; }

			public ErrorEvent(Exception error)
			{
				Error = error;
			}
		}

		protected class DisposeEvent : HttpServerEvent
		{
			public DisposeEvent() { }
		}

		/// <summary>
		/// Pairs a path prefix with the handler object that serves requests under it.
		/// </summary>
		protected class RoutingEntry
		{
			public string Prefix { get; }
			public object RouteHandler { get; }
			public RoutingEntry(string prefix, object routeHandler)
			{
				Prefix = prefix;
				RouteHandler = routeHandler;
			}
		}

		public abstract int CallCount { get; }
		public abstract int ConnectionCount { get; }

		public abstract EndPoint EndPoint { get; }
		public abstract IHttpHandlerWrapperFactory WrapperFactory { get; }
		public abstract SslProtocols Protocols { get; }
		public abstract object ServerCertificate { get; set; }
		public abstract HttpServer Server { get; }
		/// <summary>
		/// Read by IsRunning and by the trace messages to show the current state.
		/// </summary>
		protected abstract StateBase State { get; }
		public abstract TimerScheduler Timers { get; }
		public abstract void Start();
		public abstract void Stop();
	}
}
