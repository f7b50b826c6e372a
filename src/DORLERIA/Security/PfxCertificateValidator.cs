/*
 * Judges whether a peer or local certificate may be used for a given purpose, and caches that
 * judgement per certificate hash. Each entry keeps a copy of the given certificate list. On first
 * use it builds and validates the chain through PfxChainValidator, then turns the leaf's enhanced
 * key usages into per-purpose assertions, which explicit SetAccept calls can override. The
 * validator's ShouldAccept forces the trust list to load, finds or creates the entry, and combines
 * the entry's verdict with the host-name check and AcceptAll. Giving an entry a new list clears
 * its credential and chain, so the next access validates again.
 */
using DORLERIA.Exceptions;
using DORLERIA.Security.Abstract;
using Common;
using Common.Collections;
using Common.Statistics;
using Security.Context;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace DORLERIA.Security
{
	public class PfxCertificateValidator
	{
		/// <summary>
		/// Certificate assertions are rebuilt from the leaf on every chain validation; Explicit
		/// ones come only from SetAccept and are never removed by revalidation.
		/// </summary>
		protected enum AssertionOrigin
		{
			Certificate,
			Explicit,
		}
		protected class Assertion
		{
			public bool IsAsserted { get; }
			public AssertionOrigin Origin { get; }
			public Assertion(bool accept, AssertionOrigin origin) {
				Origin = origin;
				IsAsserted = accept;
			}
		}
		/// <summary>
		/// Holds the state for one certificate hash: the copied list, the lazily validated chain,
		/// per-purpose assertions and at most one credential.
		/// </summary>
		protected class CertificateEntry : ICertificateEntry
		{
			private readonly object _syncroot =new object();
			private readonly Dictionary<DORLERIACertificateUsage, Assertion> _assertions;

			private PfxCertificateValidator Parent { get; }
			private X509Certificate2[] _givencertlist;
			private ISecurityContext _credential;
			/// <summary>
			/// Built with the default Lazy mode, so ValidateChain runs once per instance and a
			/// thrown exception is cached: a rejected certificate keeps throwing until
			/// SetCertificate calls Invalidate.
			/// </summary>
			private Lazy<X509Certificate2[]> _chain;
			/// <summary>
			/// Reading this runs chain validation and throws if there is no list or the chain was
			/// rejected.
			/// </summary>
			public X509Certificate2 Certificate => Chain[0];
			public byte[] CertHash { get; }
			public X509Certificate2[] Chain => _chain.Value;
			public ISecurityContext Credential => _credential;
			public SslPolicyErrors PolicyErrors { get; private set; }
			public bool HasCertificate => _givencertlist != null;
			public bool HasPrivateKey => _givencertlist?.Any(c => c.HasPrivateKey) == true;

			public CertificateEntry(PfxCertificateValidator parent,byte[] certhash) {
				Parent = parent;
				_assertions = new Dictionary<DORLERIACertificateUsage, Assertion>();
				CertHash = certhash ?? throw new ArgumentNullException(nameof(certhash));
				// Until SetCertificate is called, reading Chain throws InvalidOperationException.
				Invalidate();
			}
			private void Invalidate()
			{
				_chain = new Lazy<X509Certificate2[]>(ValidateChain);
			}
			/// <summary>
			/// Uses the parent's Protection service as the trust manager. On failure it throws with
			/// the chain validator's error. On success it refreshes the Certificate-origin
			/// assertions from the leaf before returning the built chain.
			/// </summary>
			private X509Certificate2[] ValidateChain()
			{
				if (_givencertlist == null) throw new InvalidOperationException("E5030-05: no certificate(s) available.");
				using (var _event = new PerformanceEvent(new[] { "Security.Certificate.ChainValidation" })) {
					var chainValidator = new PfxChainValidator(Parent.Protection, _givencertlist);
					if (!chainValidator.Build()) {
						_event.AddEventKey("Security.Certificate.Rejected");
						throw new CertificateRejectedException("E5072-14: certificate not accepted.", chainValidator.Error);
					}
					var assertions = Parent.ExtractAssertions(chainValidator.CertificateChain);
					UpdateUsage(assertions);
					var chain = chainValidator.CertificateChain;
					Parent.Trace(Parent.Verbose, LogSeverity.success, "M5030-06: certificate " + chain[0].Subject.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " (" + CertHash.ToHex() + ") accepted:",
						chain.ToDebugString(),
						_assertions.Select(a => a.Key.ToString() + " (" + a.Value.Origin.ToString() + ")").ToSeparatorList("\n")
						);
					return chain;
				}
			}
			/// <summary>
			/// Touching Chain first makes the assertions reflect the current list. Any failure,
			/// whether no list or a rejected chain, gives false. A purpose that was never asserted
			/// also gives false. For example, a leaf with only the server-auth usage returns false
			/// for ClientAuthentication unless SetAccept set it.
			/// </summary>
			public bool ShouldAccept(DORLERIACertificateUsage purpose)
			{
				var result = false;
				try
				{
					_ = Chain;
					lock (_syncroot)
					{
						if (_assertions.TryGetValue(purpose, out Assertion a))
						{
							result = a.IsAsserted;
						}
					}
				}
				catch(Exception e)
				{
					Parent.Warning("W5105-15: PFX certificate validation error:", e, _givencertlist.ToDebugString());
					result = false;
				}
				return result;
			}
			/// <summary>
			/// An explicit entry survives UpdateUsage, so an explicit false stays false even when
			/// the leaf carries that usage.
			/// </summary>
			public void SetAccept(DORLERIACertificateUsage purpose,bool accept=true)
			{
				lock(_syncroot)
				{
					_assertions[purpose] = new Assertion(accept, AssertionOrigin.Explicit);
				}
			}
			/// <summary>
			/// Only stored here; the entry's own ShouldAccept does not read it.
			/// </summary>
			public void Report(SslPolicyErrors sslPolicyErrors)
			{
				PolicyErrors = sslPolicyErrors;
			}
			/// <summary>
			/// A null or empty list throws before anything changes. Otherwise each certificate is
			/// copied, the credential is dropped and the chain is reset.
			/// </summary>
			public void SetCertificate(IEnumerable<X509Certificate2> certlist)
			{
				if (certlist?.Any() != true) throw new ArgumentException("E5030-04: non-empty certificate list required.");
				lock(_syncroot)
				{
					_givencertlist = certlist.Select(CloneCertificate).ToArray();
					// A list given again (now with its private key) makes a new credential.
					_credential = null;
					Invalidate();
				}
			}
			private X509Certificate2 CloneCertificate(X509Certificate2 certificate)
			{
				// The copy made from RawData has no private key, so the key is attached again
				// below. RSA, elliptic-curve and DSA keys are carried over.
				var clonedcertificate = new X509Certificate2(certificate.RawData);
				if(certificate.HasPrivateKey)
				{
					PrivateKeyManager.RegisterPrivateKey(certificate);
					var rsakey = certificate.GetRSAPrivateKey();
					// The elliptic-curve key is only looked up when there is no RSA key, and DSA
					// is the last fallback.
					var eckey = rsakey == null ? certificate.GetECDsaPrivateKey() : null;
					if (rsakey != null) clonedcertificate = clonedcertificate.CopyWithPrivateKey(rsakey);
					else if (eckey != null) clonedcertificate = clonedcertificate.CopyWithPrivateKey(eckey);
					else clonedcertificate = clonedcertificate.CopyWithPrivateKey(certificate.GetDSAPrivateKey());
				}
				return clonedcertificate;
			}
			public ISecurityContext AssociateCredential(Func<X509Certificate2[], ISecurityContext> factory)
			{
				lock (_syncroot)
				{
					// The first credential made stays in place until the list is given again (SetCertificate). Later factories are not called,
					// and a null factory returns whatever is already stored, possibly null.
					if (_credential == null && factory != null)
					{
						// Reading Chain here may run validation while the lock is held. If it
						// throws, the exception leaves this method and _credential stays null.
						_credential = factory(Chain);
					}
					return _credential;
				}
			}
			/// <summary>
			/// Keeps known usages as they are, drops Certificate-origin usages the leaf no longer
			/// has, and adds new ones as accepted. Example: with {ServerAuthentication: Certificate
			/// true, ClientAuthentication: Explicit false} and usages {ClientAuthentication},
			/// ServerAuthentication is removed, ClientAuthentication stays explicit false, and
			/// nothing is added.
			/// </summary>
			private void UpdateUsage(HashSet<DORLERIACertificateUsage> usages)
			{
				var notfound = new HashSet<DORLERIACertificateUsage>(usages);
				var todelete = new HashSet<DORLERIACertificateUsage>();
				foreach(var kvp in _assertions)
				{
					if(usages.Contains(kvp.Key))
					{
						//found
						notfound.Remove(kvp.Key);
						continue;
					}
					else
					{
						if(kvp.Value.Origin ==AssertionOrigin.Certificate)
						{
							todelete.Add(kvp.Key);
						}
					}
				}
				// Removal waits until after the loop because a Dictionary cannot be changed while
				// it is being enumerated.
				foreach(var assertion in todelete)
				{
					_assertions.Remove(assertion);
				}
				foreach(var assertion in notfound)
				{
					_assertions.Add(assertion, new Assertion(true, AssertionOrigin.Certificate));
				}
			}
		}

		/// <summary>
		/// Evaluated on the first ShouldAccept call. The base ValidateTrustList just returns true.
		/// </summary>
		private Lazy<bool> _trustlistloaded;

		public bool AcceptAll { get; set; }

		public IEnumerable<ICertificateEntry> AllEntries => GetAllEntries();
		/// <summary>
		/// Returns a snapshot array, so callers can enumerate it without holding the lock.
		/// </summary>
		private IEnumerable<ICertificateEntry> GetAllEntries()
		{
			lock(_certificates)
			{
				return _certificates.Values.ToArray();
			}
		}
		protected IReadOnlyDictionary<byte[],CertificateEntry> Certificates => _certificates;
		private readonly Dictionary<byte[], CertificateEntry> _certificates;

		private int ID { get; }


		public PfxProtectionService Protection { get; set; }
		public bool WasTrustListLoaded => _trustlistloaded.Value;

		public PfxCertificateValidator(PfxProtectionService service)
		{
			ID = ObjectNumberFactory.GetNextID();
			// Uses ByteArrayComparer rather than the default reference equality, so the hash of a
			// freshly read certificate finds the existing entry.
			_certificates = new Dictionary<byte[], CertificateEntry>(new ByteArrayComparer());
			// A null service is replaced by a new PfxProtectionService.
			Protection = service ?? new PfxProtectionService();
			InvalidateTrustList();
		}
		public bool Verbose => ClassTrace.IsTraceEnabled(typeof(PfxCertificateValidator));
		public override string ToString() => GetType().Name + "(" + ID.ToString() + ")";
		/// <summary>
		/// The header left-aligns the validator's name in a 30-character field before the message.
		/// </summary>
		protected void Trace(bool condition, LogSeverity severity, string message, params object[] data)
		{
			if (condition)
			{
				Log.Create(severity).WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
			}
		}
		protected void Trace(bool condition,string message, params object[] data)
		{
			if(condition)
			{
				Trace(condition, LogSeverity.debug, message, data);
			}
		}
		protected void Warning(bool condition,string message, params object[] data)
		{
			if(condition)
			{
				Log.CreateWarning().WithHeader(message).WithData(data).Submit();
			}
		}
		protected void Warning(string message, params object[] data)
		{
			Warning(true, message, data);
		}
		protected void InvalidateTrustList()
		{
			_trustlistloaded = new Lazy<bool>(ValidateTrustList);
		}
		protected virtual bool ValidateTrustList()
		{
			return true;
		}
		/// <summary>
		/// Keyed by hash alone and always for ServerAuthentication. It can create an entry that has
		/// no certificate yet.
		/// </summary>
		public void SetAccept(byte[] certhash,bool accept =true)
		{
			GetEntry(certhash).SetAccept(DORLERIACertificateUsage.ServerAuthentication, accept);
		}
		/// <summary>
		/// Only the name-mismatch flag of sslPolicyErrors affects the result, since chain trust
		/// comes from the entry's own validation. For example, a valid server-auth leaf reported
		/// with RemoteCertificateChainErrors alone is still accepted.
		/// </summary>
		public bool ShouldAccept(DORLERIACertificateUsage purpose,X509Certificate2 certificate,X509Chain chain,SslPolicyErrors sslPolicyErrors)
		{
			if (purpose == DORLERIACertificateUsage.Unspecified) throw new ArgumentException("E5030-08: purpose specification required.");
			_ = _trustlistloaded.Value;
			var accept = false;
			{
				var e = GetEntry(certificate.GetCertHash());
				// Only the single presented certificate is stored, and only if the entry has no
				// list yet; an earlier list is kept.
				if(!e.HasCertificate) e.SetCertificate(new[] { certificate });
				e.Report(sslPolicyErrors);
				// A certificate issued for another host name is rejected. AcceptAll overrides the
				// result even when the chain was rejected.
				accept = (e.ShouldAccept(purpose) && (sslPolicyErrors & SslPolicyErrors.RemoteCertificateNameMismatch) == 0) || AcceptAll;
			}
			// Rejections are always logged as warnings; acceptances are logged only when tracing
			// is enabled.
			Trace(Verbose || !accept, accept ? LogSeverity.debug : LogSeverity.warning, "M4830-13: certificate " + certificate.ToPrintableString() + " usage " + purpose.ToString() + " " + (accept ? "accepted" : "rejected ("+ sslPolicyErrors.ToString()+")") + ".", new object[] { Log.GetStackTrace() });
			return accept;
		}
		/// <summary>
		/// The entry is found by the leaf that SelectEndCertificate picks, and an existing list is
		/// not replaced. The returned array is a copy of the cached chain.
		/// </summary>
		public X509Certificate2[] GetChain(IEnumerable<X509Certificate2> argcerts)
		{
			CertificateEntry e;
			{
				var leaf = DORLERIA.Security.X509ChainValidator.SelectEndCertificate(argcerts);
				e = GetEntry(leaf.GetCertHash());
				if (!e.HasCertificate) e.SetCertificate(argcerts);
			}
			return e.Chain.ToArray();
		}
		public ICertificateEntry GetCertificateEntry(IEnumerable<X509Certificate2> argcerts)
		{
			CertificateEntry ce;
			{
				var leafcertificate = X509ChainValidator.SelectEndCertificate(argcerts);
				var key = leafcertificate.GetCertHash();
				ce = GetEntry(key);
				// A user's own credential, opened after his public certificate was met, takes
				// the entry's place (else he could not sign in: E4830-09).
				if (!ce.HasCertificate || (leafcertificate.HasPrivateKey && !ce.HasPrivateKey)) ce.SetCertificate(argcerts);
			}
			return ce;
		}
		/// <summary>
		/// Reads only the leaf (index 0). The two matched OIDs are the standard id-kp-serverAuth
		/// and id-kp-clientAuth; other usages are ignored. A leaf with no enhanced key usage
		/// extension yields an empty set, so only explicit assertions remain afterwards.
		/// </summary>
		protected HashSet<DORLERIACertificateUsage> ExtractAssertions(X509Certificate2[] certlist)
		{
			var cert = certlist[0];
			var hs = new HashSet<DORLERIACertificateUsage>();
			{
				var extensions = cert.Extensions.GetEnumerator();
				while(extensions.MoveNext())
				{
					X509Extension e = extensions.Current;
					if(e is X509EnhancedKeyUsageExtension ext)
					{
						var usages = ext.EnhancedKeyUsages.GetEnumerator();
						while(usages.MoveNext())
						{
							Oid o = usages.Current;
							switch(o.Value)
							{
							case @"1.3.6.1.5.5.7.3.1":hs.Add(DORLERIACertificateUsage.ServerAuthentication);break;
							case @"1.3.6.1.5.5.7.3.2":hs.Add(DORLERIACertificateUsage.ClientAuthentication);break;
							}
						}
					}
				}
			}
			return hs;
		}
		/// <summary>
		/// Get-or-create under the dictionary lock. A new entry has no certificate until
		/// SetCertificate is called.
		/// </summary>
		protected CertificateEntry GetEntry(byte[] key)
		{
			CertificateEntry entry;
			lock(_certificates)
			{
				if(!_certificates.TryGetValue(key, out entry))
				{
					entry = new CertificateEntry(this, key);
					_certificates.Add(key, entry);
					Trace(Verbose, "M5143-03: certificate " + key.ToHex() + " entry created.");
				}
			}
			return entry;
		}
	}
}
