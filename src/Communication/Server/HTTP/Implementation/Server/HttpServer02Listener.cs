using System;
using System.Net;
using System.Net.Sockets;

using Communication.Exceptions;

namespace Communication.Server.HTTP.Implementation.Server
{
	/// <summary>
	/// Listens on Address/Port, waits and retries while the port is taken (if enabled), and
	/// accepts clients one at a time, handing each to ClientDispatchEvent.
	/// </summary>
	public abstract class HttpServer02Listener : HttpServer01State
	{
		/// <summary>
		/// Seconds between two attempts to bind a port that is taken.
		/// </summary>
		public static double ListenerRetryInterval = 1;

		private TcpListener _listener;
		private EndPoint _endpoint;
		private StartEvent _pendingstart;

		public override EndPoint EndPoint => _endpoint;

		protected HttpServer02Listener()
		{
			AddHandler<StartEvent>(ProcessStart);
			AddHandler<StartupCompletedEvent>(ProcessStartupCompleted);
			AddHandler<ListenerPortOccupiedEvent>(ProcessListenerPortOccupied);
			AddHandler<ListenerRetryEvent>(ProcessListenerRetry);
			AddHandler<AcceptBeginEvent>(ProcessAcceptBegin);
			AddHandler<AcceptCompleteEvent>(ProcessAcceptComplete);
			AddHandler<ClientDispatchEvent>(ProcessClientDispatch);
			AddHandler<StopEvent>(ProcessStop);
			AddHandler<ErrorEvent>(ProcessError);
		}

		/// <summary>
		/// Creates and starts the context that serves one accepted client.
		/// </summary>
		protected abstract void DispatchClient(TcpClient client);

		/// <summary>
		/// Closes every open context; called when the server stops.
		/// </summary>
		protected abstract void CloseContexts();

		private void ProcessStart(StartEvent e)
		{
			if(State is Initial || State is Stopped)
			{
				_pendingstart = e;
				SetState(new Starting());
				OnBeforeStart();
				Listen();
			}
			else if(State is Running)
			{
				e.Complete();
			}
			else
			{
				ReportUnhandledEvent(e);
				e.Complete(new InvalidOperationException("E4992-11: HTTP server [" + this + "] cannot start in state [" + State + "]."));
			}
		}

		private void Listen()
		{
			try
			{
				var address = Address ?? (UseIP4EndPoint ? IPAddress.Any : IPAddress.IPv6Any);
				var listener = new TcpListener(address, Port);
				listener.Start();
				_listener = listener;
				_endpoint = listener.LocalEndpoint;
				// An ephemeral port (0) is replaced by the one the system gave, so Location is right.
				if(0 == Port) Port = ((IPEndPoint)_endpoint).Port;
				QueueEvent(new StartupCompletedEvent());
			}
			catch(SocketException ex) when(ex.SocketErrorCode == SocketError.AddressAlreadyInUse && EnableListenerPortRetry)
			{
				QueueEvent(new ListenerPortOccupiedEvent());
			}
			catch(Exception ex)
			{
				SetState(new Failed(ex));
				CompleteStart(ex);
			}
		}

		private void CompleteStart(Exception error)
		{
			var e = _pendingstart;
			_pendingstart = null;
			e?.Complete(error);
		}

		private void ProcessStartupCompleted(StartupCompletedEvent e)
		{
			Status("M4992-12: HTTP server listening on " + EndPoint + ".");
			SetState(new Running());
			OnAfterStart();
			CompleteStart(null);
			QueueEvent(new AcceptBeginEvent());
		}

		private void ProcessListenerPortOccupied(ListenerPortOccupiedEvent e)
		{
			if(!(State is Starting || State is PortWait)) { ReportUnhandledEvent(e); return; }

			Warning("W4992-13: HTTP port " + Port + " is in use, waiting ...");
			SetState(new PortWait());
			Timers.SetTimeout(this, ListenerRetryInterval, () => QueueEvent(new ListenerRetryEvent()));
		}

		private void ProcessListenerRetry(ListenerRetryEvent e)
		{
			if(State is PortWait) Listen();
			else ReportUnhandledEvent(e);
		}

		private void ProcessAcceptBegin(AcceptBeginEvent e)
		{
			if(!(State is Running)) return;

			try
			{
				_listener.BeginAcceptTcpClient(ar => QueueEvent(new AcceptCompleteEvent(ar)), null);
			}
			catch(Exception ex)
			{
				QueueErrorEvent(ex);
			}
		}

		private void ProcessAcceptComplete(AcceptCompleteEvent e)
		{
			TcpClient client;

			try
			{
				client = _listener.EndAcceptTcpClient(e.AR);
			}
			catch(Exception ex)
			{
				// A stopped listener completes its pending accept with an error: that is no fault.
				if(State is Running) QueueErrorEvent(ex);
				return;
			}

			if(State is Running)
			{
				QueueEvent(new ClientDispatchEvent(client));
				QueueEvent(new AcceptBeginEvent());
			}
			else
			{
				client.Close();
			}
		}

		private void ProcessClientDispatch(ClientDispatchEvent e)
		{
			try
			{
				DispatchClient(e.Client);
			}
			catch(Exception ex)
			{
				Warning("W4992-14: HTTP client dispatch failed: " + ex.Message, ex);
				e.Client.Close();
			}
		}

		private void ProcessStop(StopEvent e)
		{
			if(State is Final || State is Stopped) return;

			Timers.CancelTimeout(this);
			_listener?.Stop();
			_listener = null;
			CloseContexts();
			SetState(new Stopped());
			CompleteStart(new HttpServerTerminatedException("E4992-15: HTTP server stopped while starting."));
		}

		private void ProcessError(ErrorEvent e)
		{
			// Accepting goes on after an error while running; a failed accept must not end the server.
			if(State is Running) QueueEvent(new AcceptBeginEvent());
		}
	}
}
