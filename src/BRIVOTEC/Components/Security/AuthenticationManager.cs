/*
 * Manages authentication sessions between pairs of network addresses and answers incoming local
 * network authentication requests. Sessions live in a dictionary keyed by origin and destination
 * and are created or fetched through AcquireSession, which the request, response and status paths
 * all go through. The outgoing side calls CreateRequest to move a session to Pending, then
 * ReceiveResponse to route the peer's reply into that same session. The incoming side calls
 * ReceiveRequest, which builds a mirrored response and, for the LNA action, runs a chain of
 * certificate checks that throw on the first failure. A certificate is registered with the address
 * manager only after it passes validation.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Common;

using BRIVOTEC.Diagnostics;
using BRIVOTEC.Network;
using BRIVOTEC.Network.Abstract;
using BRIVOTEC.Network.Exceptions;
using BRIVOTEC.Network.Logical;
using BRIVOTEC.Network.Logical.Data;
using BRIVOTEC.Network.Logical.Messages;
using BRIVOTEC.Security;
using BRIVOTEC.Security.Data;

namespace BRIVOTEC.Components.Security
{
	/// <summary>
	/// Implements a local network authentication (LNA) service for network nodes that can drive 
	/// fundamental communications between network nodes.
	/// </summary>
	public abstract class AuthenticationManager
	{
		/// <summary>
		/// One session per ordered pair of addresses, so (A, B) and (B, A) are separate entries.
		/// All reads and writes go through AcquireSession under a lock on this dictionary.
		/// </summary>
		private readonly Dictionary<string, AuthenticationSession> _entries;

		/// <summary>
		/// Used only by ToString, to tell manager instances apart in log headers.
		/// </summary>
		private int _id;

		/// <summary>
		/// 
		/// </summary>
		protected BRIVOTEC.Security.ISecurityProvider Security => NetworkAddressManager.Security;

		/// <summary>
		/// 
		/// </summary>
		public IAddressManager AM => NetworkAddressManager.AM;

		/// <summary>
		/// 
		/// </summary>
		public AuthenticationManager()
		{
			_id = ObjectNumberFactory.GetNextID();
			_entries = new Dictionary<string, AuthenticationSession>();
		}

		/// <summary>
		/// 
		/// </summary>
		protected virtual bool ShowVerbose => ClassTrace.IsTraceEnabled(typeof(CubeAuthenticationVerboseTraceFlag));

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
			// Debug messages appear only when the verbose trace flag is on.
			Trace(ShowVerbose, LogSeverity.debug, message);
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
				// The header left-aligns this object's ToString in a 30-character column before
				// the message.
				Log.Create(severity)
					.WithHeader("[{0,-30}] {1}", this, message)
					.WithData(data)
					.Submit();
			}
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="message"></param>
		protected void Warning(string message)
		{
			Log.CreateWarning()
				.WithHeader("[{0,-30}] {1}", this, message)
				.Submit();
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="origin"></param>
		/// <param name="destination"></param>
		/// <returns></returns>
		public bool IsAuthenticated(NetworkAddress origin, NetworkAddress destination)
		{
			// Passing false means a query never creates a session; a missing session counts as not
			// authenticated.
			var session = AcquireSession(origin, destination, false);

			return session?.IsAuthenticated == true;
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="origin"></param>
		/// <param name="destination"></param>
		/// <returns></returns>
		public AuthenticationMessage CreateRequest(INetworkNode origin, NetworkAddress destination)
		{
			// Creates the session if needed. BeginAuthRequest throws unless the session is still
			// Initial or has been Failed for over 10 seconds, so a second request for the same pair fails.
			var session = AcquireSession(origin.Address, destination, true);
			var request = session.BeginAuthRequest();

			return request;
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="client"></param>
		/// <param name="response"></param>
		/// <returns></returns>
		public AuthenticationSession ReceiveResponse(INetworkNode client, Message response)
		{
			AuthenticationSession session = null;

			// The local node is the origin and the replying peer is the destination. This matches
			// the pair CreateRequest used, so the lookup finds the session that sent the request.
			NetworkAddress origin = client.Address;
			NetworkAddress destination = response.Sender;

			var oldsession = AcquireSession(origin, destination, false);

			if (oldsession != null)
			{
				session = oldsession;

				// Transport and service errors go to Report, which fails the session only while it
				// is Pending. Authentication replies are matched by AcceptAuthResponse. Any other
				// message type leaves the session unchanged but still returns it.
				switch (response)
				{
					case TransmissionStatusMessage status:
						{
							var error = new TransmissionErrorException(status.StatusCode, status.ReasonText);

							oldsession.Report(error);
						}
						break;

					case ServiceStatusMessage error:
						{
							var exception = new ServiceStatusException(error.StatusCode, error.ErrorMessage);

							oldsession.Report(exception);
						}
						break;

					case AuthenticationMessage auth:
						{
							oldsession.AcceptAuthResponse(auth);
						}
						break;
				}
			}
			else
			{
				Warning("W4074-20: TODO: response, session not found.");
			}

			return session;
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="request"></param>
		/// <returns></returns>
		public AuthenticationMessage ReceiveRequest(AuthenticationMessage request)
		{
			// Only the LNA action fills in Status and Certificate; any other action returns the
			// mirrored response without them. A failed check in AuthenticateLNA throws
			// AuthenticationException out of this method, and no response is returned.
			var response = PrepareResponse(request);

			switch (request.Action)
			{
				case AuthenticationAction.LNA:
					AuthenticateLNA(request, response);
					break;
			}

			return response;
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="origin"></param>
		/// <param name="destination"></param>
		/// <returns></returns>
		public AuthenticationSession AcquireSession(NetworkAddress origin, NetworkAddress destination, bool createif)
		{
			// Both addresses must be non-null before DeriveKey reads their SAddress.
			origin = origin ?? throw new ArgumentNullException(nameof(origin));
			destination = destination ?? throw new ArgumentNullException(nameof(destination));

			var key = DeriveKey(origin, destination);

			AuthenticationSession session;

			// Holding the lock makes the lookup and the add one atomic step, so two threads
			// acquiring the same pair get the same session and Add never sees a duplicate key.
			lock (_entries)
			{
				// With createif false, a missing pair yields null and nothing is added.
				if (_entries.TryGetValue(key, out session) == false && createif == true)
				{
					session = new AuthenticationSession(this, origin, destination);

					_entries.Add(key, session);

					Trace("M4074-10: session [" + session + "] for (" + origin + ", " + destination + ") created.");
				}
				else if (session != null)
				{
					Trace(ShowVerbose, LogSeverity.debug, "M4074-60: session [" + session + "] for (" + origin + ", " + destination + ") acquired.");
				}
				else
				{
					Trace(ShowVerbose, LogSeverity.warning, "W4074-61: session [" + session + "] for (" + origin + ", " + destination + ") not found.");
				}
			}

			return session;
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="c"></param>
		/// <exception cref="ApplicationException"></exception>
		public Certificate AcceptCertificate(Certificate c)
		{
			// The loaded certificate replaces the argument, so validation, registration and the
			// return value all use it.
			c = Security.LoadCertificate(c);

			CertificateValidationResult result = Security.ValidateCertificate(c);

			// Any validation result other than SignaturesValidated throws before the certificate
			// is registered.
			Check(result == CertificateValidationResult.SignaturesValidated, "E4074-10: bad signature.");

			AM.Register(c);

			return c;
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="request"></param>
		/// <exception cref="ApplicationException"></exception>
		protected void AuthenticateLNA(AuthenticationMessage request, AuthenticationMessage response)
		{
			Certificate certificate;

			// Each Check throws AuthenticationException with its message, so the steps run in
			// order and stop at the first failure.
			Check((certificate = request.Certificate) != null, "E4073-01: certificate required.");

			NetworkAddress sender;

			Check((sender = request.Sender) != null, "E4073-02: sender required.");

			certificate = Security.LoadCertificate(certificate);

			Check(Security.ValidateCertificate(certificate) == CertificateValidationResult.SignaturesValidated, "E4073-03: certificate signature validation failed.");

			// The address is recomputed from the subject's network name and public key. Requiring
			// it to equal the sender ties the certificate to the address that claims it.
			var address = NetworkAddressManager.ComputeAddress(certificate.Subject.NetworkName, certificate.Subject.PublicKey);

			Check(address == sender, "E4073-04: certificate subject does not match sender address.");

			// A signature with no public key is taken as the self-signature.
			var signature = certificate.Signatures.FirstOrDefault(s => s.PublicKey == null);

			Check(signature != null, "E4075-11: self signed certificate expected.");

			// The requesting session sets Timestamp from its certificate's first signature time,
			// so a request whose timestamp differs from the self-signature time is rejected.
			Check(signature.TimeCreated == request.Timestamp, "E4075-12: invalid signature timestamp.");

			AM.Register(certificate);

			// This point is reached only when every check passed; the reply carries a certificate
			// for this node, the request's recipient.
			response.Status = AuthenticationStatus.Accepted;
			response.Certificate = NetworkAddressManager.CreateCertificate(request.Recipient);

			Trace(ShowVerbose, LogSeverity.information, "M4074-08: network address " + sender + " authentication key " + DigestFormatter.To20String(certificate.Subject.PublicKey.KeyIdentifier) + " accepted:", ObjectDebugFormatter.ToDebugString(certificate));
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="request"></param>
		/// <returns></returns>
		protected AuthenticationMessage PrepareResponse(AuthenticationMessage request)
		{
			var response = new AuthenticationMessage();

			// Sender and recipient are swapped so the reply goes back to the requester.
			response.Recipient = request.Sender;
			response.Sender = request.Recipient;
			response.Timestamp = TimestampFactory.GetNextTimestamp();
			// The requester's session looks up its waiting request by this echoed timestamp.
			response.RequestTimestamp = request.Timestamp;
			response.Action = request.Action;

			return response;
		}
		
		/// <summary>
		/// 
		/// </summary>
		/// <param name="origin"></param>
		/// <param name="destination"></param>
		/// <param name="error"></param>
		protected void ReportStatus(NetworkAddress origin, NetworkAddress destination, Exception error)
		{
			// The session is created if missing; Report changes only a Pending session, so a newly
			// created Initial one stays Initial.
			var session = AcquireSession(origin, destination, true);

			session.Report(error);
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="condition"></param>
		/// <param name="message"></param>
		/// <exception cref="ApplicationException"></exception>
		protected void Check(bool condition, string message)
		{
			if (condition == false)
			{
				throw new AuthenticationException(message);
			}
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="origin"></param>
		/// <param name="destination"></param>
		/// <returns></returns>
		private string DeriveKey(NetworkAddress origin, NetworkAddress destination)
		{
			// For example, origins "A" and "B" give the key "A:B".
			return origin.SAddress + ":" + destination.SAddress;
		}

		/// <summary>
		/// An accepted status leaves error null after registering any attached certificate. Any
		/// other status builds an error. Either way, ReportStatus passes the result to the pair's
		/// session.
		/// </summary>
		private void ReceiveAuthenticationResponse(INetworkNode client, AuthenticationMessage am)
		{
			Exception error = null;

			if (am.Status == AuthenticationStatus.Accepted)
			{
				var c = am.Certificate;

				if (c != null)
				{
					AM.Register(c);
				}
 			}
			else
			{
				error = new ApplicationException("E4074-15: authentication request was rejected (" + am.Status + ").");
			}

			ReportStatus(client.Address, am.Sender, error);
		}

	}
}
