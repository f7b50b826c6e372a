using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Security.Authentication;
using DORLERIA.Security;
using Common.Stateful;
using Common;
using Communication.Server.HTTP.Data;
using Communication.Server.HTTP;
using DRATAVEL.Data;
using DRATAVEL.Configuration;
using DRATAVEL.Converters;
using Security.Context;
using Security;

#pragma warning disable CA1031
#pragma warning disable CA2208

namespace DRATAVEL.Security
{
	/// <summary>
	/// Validates TLS client certificates presented to the service, creates authorization tickets for them,
	/// and caches the security contexts opened for certificate content keys.
	/// </summary>
	/// 
	public class ClientCertificateManager : StatefulObject, DRATAVEL.Network.Abstract.IClientCertificateManager, IRepositoryCertificateCache
	{
		/// <summary>
		/// Content keys are byte arrays, so a byte-wise comparer is used; reference equality would
		/// never find a key again.
		/// </summary>
		private readonly Dictionary <byte[], ISecurityContext>		_certmap;

		/// <summary>
		/// The data server handle.
		/// </summary>
		/// 
		public IDRATAVELDA Database { get; set; }

		/// <summary>
		/// The protection service used to open credentials for client certificates.
		/// </summary>
		/// 
		public PfxProtectionService Protection { get; set; }

		private PfxCertificateCache Cache { get; }

		public ClientCertificateManager ()
		{
			_certmap = new Dictionary<byte[], ISecurityContext> (new ByteArrayComparer());
			Cache = new PfxCertificateCache (null);
		}

		protected bool Verbose { get { return ClassTrace.IsTraceEnabled (typeof(ClientCertificateManager)); } }

		private X509Certificate2 CloneCertificate (X509Certificate2 c)
		{
			// The copy is made from the raw bytes, so the cached certificate does not share the
			// caller's instance.
			return new X509Certificate2 (c.RawData);
		}

		public CertificateValidationResult ValidateCertificate (CertificateValidationParameters p)
		{
			var result = new CertificateValidationResult();
			X509Certificate2 [] chain = null;
			var certs = new X509Certificate2Collection();
			X509Certificate2 clientcert = null;


			if (null == p.Certificate)
			{
				throw new ArgumentException("E5141-14: certificate argument required.");
			}

			try
			{
				certs.Add (p.Certificate);

				// Develop the entire chain in there!! Ignore everything EXCEPT hierarchy from the client cert to the root.
				if (null != p.Chain)
				{
					// Only intermediate and root certificates are taken from the chain; the
					// end-entity certificate is already in the collection.
					chain = p.Chain.ChainElements.OfType<X509ChainElement>()
														.Select (e => e.Certificate)
														.Where (c => !c.IsEndEntity())
														.Select (c => CloneCertificate (c))
													.ToArray();

					certs.AddRange (chain);

					foreach (var cert in certs)
					{
						try
						{
							// Each certificate is cached alone, so one failure does not stop the
							// rest from being cached.
							Cache.AddToCache (new X509Certificate2 [] {cert});
						}
						catch (Exception e)
						{
							Warning (true, "R5143-01: certificate " + cert.Subject.Quote() + " failed to cache, ignored:", e);
						}
					}
				}


				clientcert = new X509Certificate2 (p.Certificate.GetRawCertData());

				var security = Protection.OpenCredential (clientcert);

				result.SecurityContext = CreateAuthorizationTicket (security, p.ClientIP);

				Trace (Verbose, "M4687-04: CUBE client certificate " + security.UserName.Quote() + " accepted " + (security.IsTrustedName ? "trusted" : "anonymous") + "-name.");

				result.Accepted = true;
			}
			catch (Exception e)
			{
				Warning (true, "W4687-10: CUBE client certificate " + clientcert?.Subject?.Quote() + " validation failed:",
					e, certs.ToDebugString());
				result.Accepted = false;
			}

			return (result);
		}

		public ISecurityContext LookupContext (byte[] contentkey, Func<X509Certificate2> certsource)
		{
			ISecurityContext security = null;

			// The lookup runs at most twice: a miss opens the credential outside the lock, then
			// the second pass reads the registered context.
			for (var pass = 1; null == security && pass <= 2; ++pass)
			{
				lock (_certmap)
				{
					if (!_certmap.TryGetValue (contentkey, out security))
					{
						if (1 != pass)
						{
							// The entry should exist on the second pass; if it is missing, this
							// throws.
							throw new InvalidOperationException("E4708-12: context registration error.");
						}
					}
				}

				if (null == security)
				{
					// The whole thing is done in two passes in case we get two requests here in rapid succession.
					//
					var cert = Protection.OpenCredential (certsource.Invoke());

					lock (_certmap)
					{
						// Another request may have registered the same key meanwhile; the first
						// entry is kept.
						if (!_certmap.ContainsKey (contentkey))
						{
							_certmap.Add (contentkey, cert);
							Trace (true, "M4708-15: certificate " + cert.UserName.Quote() + " registered.");
						}
					}
				}
			}

			return security;
		}


		private IAuthorizationTicket CreateAuthorizationTicket (ISecurityContext security, string clientip)
		{
			var request = new AuthRequestParameters();

			// The session identifier includes the client certificate content key, so each
			// certificate of a user gets its own authentication session.

			CertificateConverter.PopulateCertificateParameters (security, request);
			request.ClientIP = clientip;
			request.IsTrustedName = security.IsTrustedName;

			// The session identifier is a hash of user name, key identifier and certificate
			// content key, so each certificate of a user gets its own session.
			var cacheid = ("CC-SID:" + security.UserName + ":" + security.KeyIdentifier + ":" + request.CertificateContentKey.ToBase32()).ToSHA256().ToBase32();

			Database.AuthClientCertificate (cacheid, request);

			var result = new AuthorizationTicket();

			result.IsAuthenticated =		true;
			result.UserName =				security.UserName;
			result.SessionIdentifier =		cacheid;
			result.KeyIdentifier =			security.KeyIdentifier;
			result.AuthenticationMethod =	"ClientCertificate";			
			result.Origin =					"CCM";

			return (result);
		}
	}
}
