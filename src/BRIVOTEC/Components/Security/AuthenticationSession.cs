/*
 * Tracks one authentication attempt from an origin to a destination as a small state machine:
 * Initial, Pending, then Ready or Failed. BeginAuthRequest builds a certificate-bearing request,
 * moves the session to Pending and stores the request under its timestamp. AcceptAuthResponse
 * later matches a reply by that timestamp and settles the state, while Report can fail a Pending
 * session from outside. Service messages arriving meanwhile are queued by EnqueueServiceRequest
 * and later drained or turned into abort indications. A Failed session may start again once more
 * than 10 seconds have passed, and state changes and both queues are guarded by one lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Common;

using BRIVOTEC.Network;
using BRIVOTEC.Network.Logical;
using BRIVOTEC.Network.Logical.Data;
using BRIVOTEC.Network.Logical.Messages;

namespace BRIVOTEC.Components.Security
{
	/// <summary>
	/// 
	/// </summary>
	public class AuthenticationSession
	{
		/// <summary>
		/// Keyed by each request's Timestamp, which is its certificate's first signature time. An
		/// entry is removed when its reply arrives, and replies with an unknown RequestTimestamp
		/// are ignored.
		/// </summary>
		private readonly Dictionary<DateTime, AuthenticationMessage> _responsewaiters;
		/// <summary>
		/// Holds caller messages in arrival order until authentication settles.
		/// </summary>
		private readonly Queue<Message> _readywaiters;

		private int _id;

		private readonly object _syncroot = new object();

		/// <summary>
		/// 
		/// </summary>
		public NetworkAddress Origin { get; }

		/// <summary>
		/// 
		/// </summary>
		public BRIVOTEC.Security.Data.Certificate Certificate { get; private set; }

		/// <summary>
		/// 
		/// </summary>
		public NetworkAddress Destination { get; }

		/// <summary>
		/// 
		/// </summary>
		public Exception Error => (State as Failed)?.Error;

		/// <summary>
		/// 
		/// </summary>
		public bool IsAuthenticated => (State is Ready);

		/// <summary>
		/// 
		/// </summary>
		public bool IsFailed => (State is Failed);

		/// <summary>
		/// 
		/// </summary>
		public DateTime LastChangeTime { get; private set; }

		/// <summary>
		/// 
		/// </summary>
		protected AuthenticationManager Manager { get; }

		/// <summary>
		/// 
		/// </summary>
		protected StateBase State { get; private set; }

		/// <summary>
		/// 
		/// </summary>
		/// <param name="manager"></param>
		/// <param name="origin"></param>
		/// <param name="destination"></param>
		public AuthenticationSession(AuthenticationManager manager, NetworkAddress origin, NetworkAddress destination)
		{
			_id = ObjectNumberFactory.GetNextID();
			Origin = origin;
			Destination = destination;
			Manager = manager;
			_readywaiters = new Queue<Message>();
			_responsewaiters = new Dictionary<DateTime, AuthenticationMessage>();
			// Every session starts Initial, so the first BeginAuthRequest or EnqueueServiceRequest
			// is allowed.
			State = new Initial();
		}

		/// <summary>
		/// 
		/// </summary>
		private bool Verbose => true;

		/// <summary>
		/// 
		/// </summary>
		public override string ToString() => GetType().Name + "(" + _id + ")";

		/// <summary>
		/// 
		/// </summary>
		/// <param name="message"></param>
		protected void Trace(string message)
		{
			Trace(true, LogSeverity.debug, message);
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="condition"></param>
		/// <param name="severity"></param>
		/// <param name="message"></param>
		/// <param name="data"></param>
		protected void Trace(bool condition, LogSeverity severity, string message, params object[] data)
		{
			if (condition == true)
			{
				Log.Create(severity)
					.WithHeader("[{0,-30}] {1}", this, message)
					.WithData(data)
					.Submit();
			}
		}

		/// <summary>
		/// 
		/// </summary>
		/// <returns></returns>
		public AuthenticationMessage BeginAuthRequest()
		{
			// The request, and the certificate inside it, are built before taking the lock.
			var request = CreateAuthenticationRequest();

			lock (_syncroot)
			{
				// Retry rule for Failed: entered at t=0, a call at t=10.5 s passes and a call at
				// t=9 s throws.
				if ((State is Initial) || ((State is Failed f) && (f.TimeEntered.AddSeconds(10) < DateTime.UtcNow)))
				{
					SetState(new Pending());
				}
				else
				{
					throw new InvalidOperationException("E4075-04: cannot start authentication in state [" + State + "].");
				}

				// Indexer assignment replaces any stored request with the same timestamp instead
				// of throwing.
				_responsewaiters[request.Timestamp] = request;
			}
		
			return request;			
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="response"></param>
		public void AcceptAuthResponse(AuthenticationMessage response)
		{
			DateTime requestId = response.RequestTimestamp;

			Exception error = null;
			
			bool accepted = false;
			
			lock (_syncroot)
			{
				// A reply that matches no waiting request changes nothing.
				if (_responsewaiters.TryGetValue(requestId, out var waiter))
				{  
					_responsewaiters.Remove(requestId);

					if (response.Status == AuthenticationStatus.Accepted)
					{
						var certificate = response.Certificate;

						if (certificate != null)
						{
							try
							{
								// AcceptCertificate validates and registers; any exception it
								// throws is kept and turns the session Failed.
								Certificate = Manager.AcceptCertificate(certificate);
								accepted = true;
							}
							catch (Exception x)
							{
								error = x;
							}
						}
						else
						{
							error = new ApplicationException("E4074-21: authentication response was missing certificate.");
						}

					}
					else
					{
						error = new ApplicationException("E4074-15: authentication request was rejected (" + response.Status + ").");
					}

					// Ready requires an accepted certificate. Each other path in this block sets
					// an error, which leads to Failed.
					if (accepted == true)
					{
						SetState(new Ready());
					}
					else
					{
						if (error != null)
						{
							SetState(new Failed(error));
						}
					}
				}
			}
		}

		/// <summary>
		/// 
		/// </summary>
		/// <returns></returns>
		public SessionResponseStatus GetResponseStatus()
		{
			// Initial and Pending both map to NoEffect.
			if (State is Ready)
			{
				return SessionResponseStatus.Continue;
			}
			else if (State is Failed)
			{
				return SessionResponseStatus.Abort;
			}

			return SessionResponseStatus.NoEffect;
		}

		/// <summary>
		/// 
		/// </summary>
		/// <returns></returns>
		public List<Message> ReadPendingUserRequests()
		{
			List<Message> pending;

			lock (_syncroot)
			{
				// The queue is copied in FIFO order and cleared under one lock, so each message is
				// handed out at most once.
				pending = _readywaiters.ToList();
				_readywaiters.Clear();
			}
			return pending;
		}
		
		/// <summary>
		/// 
		/// </summary>
		/// <returns></returns>
		public List<Message> AbortPendingUserRequests()
		{
			List<Message> pending;

			lock (_syncroot)
			{
				// Each queued message becomes an AuthenticationError status addressed back to its
				// sender, echoing its timestamp.
				pending = _readywaiters.Select(w => CreateAbortIndication(w)).ToList();

				_readywaiters.Clear();
			}
			return pending;
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="message"></param>
		/// <returns></returns>
		public SessionRequestStatus EnqueueServiceRequest(Message message)
		{
			SessionRequestStatus status = SessionRequestStatus.NoEffect;

			lock (_syncroot)
			{
				// Every branch either sets a status other than NoEffect or throws, so each
				// accepted message is queued, including in Ready. A Failed session within its
				// 10-second hold-off throws, and the message is not queued.
				if (State is Initial)
				{
					status = SessionRequestStatus.Authenticate;
				}
				else if (State is Pending)
				{
					status = SessionRequestStatus.Wait;
				}
				else if (State is Ready)
				{
					status = SessionRequestStatus.Pass;
				}
				else if ((State is Failed f) && (f.TimeEntered.AddSeconds(10) < DateTime.UtcNow))
				{
					status = SessionRequestStatus.Authenticate;
				}
				else
				{
					throw new InvalidOperationException("E4075-01: session request not accepted in state [" + State + "].");
				}

				if (status != SessionRequestStatus.NoEffect)
				{
					_readywaiters.Enqueue(message);
				}
			}
			return status;
		}
		
		/// <summary>
		/// 
		/// </summary>
		/// <param name="error"></param>
		/// <returns></returns>
		public SessionResponseStatus Report(Exception error)
		{
			SessionResponseStatus status = SessionResponseStatus.NoEffect;

			lock (_syncroot)
			{
				// Only a Pending session fails; in Initial, Ready or Failed the report is dropped
				// and NoEffect returned.
				if (State is Pending)
				{
					SetState(new Failed(error));

					status = SessionResponseStatus.Abort;
				} 
			}
			return status;
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="snew"></param>
		protected void SetState(StateBase snew)
		{
			// State is assigned first so OnEnterState and observers see the new state.
			State = snew;

			OnEnterState(snew);
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="snew"></param>
		protected void OnEnterState(StateBase snew)
		{
			// Entering Pending does not update LastChangeTime.
			if ((snew is Ready) || (snew is Failed))
			{
				LastChangeTime = DateTime.UtcNow;
			}

			if (snew is Ready)
			{
				// AcceptAuthResponse sets Certificate before entering Ready, so it is available
				// here.
				Trace(Verbose, LogSeverity.success, "M5061-16: session " + Origin + " ----> " + Destination + " established.", Certificate.ToDebugString(), ObjectDebugFormatter.ToDebugString(Certificate));
			}
		}

		/// <summary>
		/// 
		/// </summary>
		/// <returns></returns>
		private AuthenticationMessage CreateAuthenticationRequest()
		{
			var request = new AuthenticationMessage();

			request.Action = AuthenticationAction.LNA;
			request.Recipient = Destination;
			request.Sender = Origin;
			request.Certificate = NetworkAddressManager.CreateCertificate(Origin);
			// Using the signature time as Timestamp lets the responder's timestamp check pass and
			// gives the key for _responsewaiters.
			request.Timestamp = request.Certificate.Signatures.First().TimeCreated;
			
			return request;
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="waiting"></param>
		/// <returns></returns>
		private Message CreateAbortIndication(Message waiting)
		{
			var error = new ServiceStatusMessage();

			// Echoing the waiting message's timestamp lets its sender tie the abort to the
			// original request.
			error.RequestTimestamp = waiting.Timestamp;
			error.StatusCode = ServiceStatusCode.AuthenticationError;
			error.Recipient = waiting.Sender;
			error.Sender = waiting.Recipient;

			return error;
		}

		/// <summary>
		/// 
		/// </summary>
		protected abstract class StateBase
		{
			/// <summary>
			/// 
			/// </summary>
			public override string ToString() => GetType().Name;
		}

		/// <summary>
		/// 
		/// </summary>
		private class Initial : StateBase
		{

		}
		
		/// <summary>
		/// 
		/// </summary>
		private class Pending : StateBase
		{

		}
		
		/// <summary>
		/// 
		/// </summary>
		private class Failed : StateBase
		{
			/// <summary>
			/// 
			/// </summary>
			public Exception Error { get; }
	
			/// <summary>
			/// 
			/// </summary>
			public DateTime TimeEntered { get; }
	
			/// <summary>
			/// 
			/// </summary>
			/// <param name="error"></param>
			public Failed(Exception error)
			{
				Error = error;
				// Stored in UTC to match the DateTime.UtcNow comparisons in the 10-second retry
				// checks.
				TimeEntered = DateTime.UtcNow;
			}
		}
		
		/// <summary>
		/// 
		/// </summary>
		private class Ready : StateBase
		{

		}
	}
}
