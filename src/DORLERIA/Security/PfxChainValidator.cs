/*
 * Extends X509ChainValidator with an issuer search that tries four sources in order and stops at
 * the first one yielding any checked issuer. The sources are the base lookup, an optional cache,
 * the operating system certificate stores, and the trust manager's root certificates. The trust
 * manager also makes the final root decision after the chain is validated, and supplies the cache
 * that receives certificates fetched through AIA. Constructors without a trust manager use
 * PfxRootCertificates.Instance.
 */
using Common;
using Common.Collections;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;

namespace DORLERIA.Security
{
	public class PfxChainValidator : X509ChainValidator
	{
		public Abstract.ICertificateTrustManager Trust { get; }
		/// <summary>
		/// Taken from the trust manager at construction. It is consulted in step 2 only when
		/// EnableCache is set, which defaults to false.
		/// </summary>
		public DORLERIA.Security.Abstract.ICertificateCache Cache { get; set; }
		public bool EnableCache { get; set; }
		public PfxChainValidator(Abstract.ICertificateTrustManager trustmanager, X509Certificate2Collection certcol) : base(certcol.Cast<X509Certificate2>().ToArray())
		{
			Trust = trustmanager;
			Cache = Trust?.Cache;
		}
		public PfxChainValidator(Abstract.ICertificateTrustManager trustmanager,X509Certificate2[] certcol) : base(certcol)
		{
			Trust = trustmanager;
			Cache = Trust?.Cache;
		}
		public PfxChainValidator(X509Certificate2Collection certcol) : base(certcol.Cast<X509Certificate2>().ToArray())
		{
			Trust = PfxRootCertificates.Instance;
			Cache = Trust?.Cache;
		}
		public PfxChainValidator(params X509Certificate2[] argcerts) : base(argcerts)
		{
			Trust = PfxRootCertificates.Instance;
			Cache = Trust?.Cache;
		}
		/// <summary>
		/// An exception in one step is logged (when verbose) and the next step is tried. Example:
		/// an issuer missing from the given list but present in the cache with EnableCache set is
		/// found in step 2, and no store is opened.
		/// </summary>
		protected override IEnumerable<X509Certificate2> TryGetIssuerCertificates(X509Certificate2 cert)
		{
			var issuername = cert.IssuerName;
			var foundissuers = new OrderedSet<X509Certificate2>(new CertificateComparer());
			foreach(var step in Enumerable.Range(1,4))
			{
				try
				{
					var certs = Enumerable.Empty<X509Certificate2>();
					switch (step)
					{
					case 1:
						certs = base.TryGetIssuerCertificates(cert);
						break;
					case 2:
						if (EnableCache)
						{
							certs = LookupCache(issuername);
						}
						break;
					case 3:
						if (!Options.IgnoreCertStore)
						{
							certs = LookupKeyStore(issuername);
						}
						break;
					case 4:
						certs = Trust?.TryGetRootCertificate(issuername);
						break;
					}
					// Candidates are filtered before they count, and the set's CertificateComparer
					// drops duplicates.
					certs = CheckIssuerCertificates(cert, certs);
					foundissuers.AddRange(certs);
					if(foundissuers.Any())
					{
						Trace(Verbose, Common.LogSeverity.debug, "M4993-04: issuer " + TruncateNameForTrace(issuername.Name).Quote() + " found " + foundissuers.Count().ToString() + " certificate(s) in step " + step.ToString()+".", 
							new X509Certificate2Collection(foundissuers.ToArray()).ToDebugString()
							);
						break;
					}

				}
				catch(Exception x)
				{
					Warning(Verbose,"W5003-08: certificate issuer lookup failed in step " + step.ToString()+":", x);
				}
			}
			if(!(foundissuers.Any()))
			{
				Warning(Verbose,"W5003-09: issuer certificate " + TruncateNameForTrace(issuername.Name).Quote() + " not found.");
			}
			return foundissuers;
		}
		/// <summary>
		/// The only flag allows an unknown certificate authority, so an untrusted OS root alone
		/// does not fail the X509Chain check.
		/// </summary>
		protected virtual X509ChainPolicy GetChainPolicy()
		{
			var p = new X509ChainPolicy();
			p.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;
			return p;
		}
		protected override void PostValidateChain(X509Certificate2[] list,X509Chain chain)
		{
			base.PostValidateChain(list,chain);
			// The last certificate in the built list is taken as the root, and the trust manager
			// must recognise it or validation fails.
			var rootcert = list.Last();
			if(!Trust.IsRootCertificate(rootcert))
			{
				throw new DORLERIA.Exceptions.CertificateTrustException("E5050-06: certificate " + rootcert.Subject.Quote() + " is not a trusted root.",null);
			}
		}
		protected override void OnAiaCertificates(IEnumerable<X509Certificate2> certs)
		{
			// Putting these certificates in the trust manager's cache lets later validators with
			// EnableCache find them in step 2.
			Trust?.Cache?.AddToCache(certs);
			base.OnAiaCertificates(certs);
		}
		protected override bool OnIsTrustedRoot(X509Certificate2 cert)
		{
			return Trust.IsRootCertificate(cert);
		}
		
		public static readonly StoreLocation[] StoreLocations = new StoreLocation[] { StoreLocation.CurrentUser, StoreLocation.LocalMachine };
		/// <summary>
		/// Two locations times three names gives six stores; on Unix the LocalMachine personal
		/// store is skipped, leaving five.
		/// </summary>
		public static readonly StoreName[] StoreNames = new StoreName[] { StoreName.My, StoreName.Root, StoreName.CertificateAuthority };
		private IEnumerable<X509Certificate2> LookupCache(X500DistinguishedName issuername)
		{
			return Cache.LookupBySubjectName(issuername);
		}
		/// <summary>
		/// Unlike TryGetIssuerCertificates, this collects matches from every store instead of
		/// stopping at the first. Each store is opened read-only and matched on subject name.
		/// </summary>
		private IEnumerable<X509Certificate2> LookupKeyStore(X500DistinguishedName issuername)
		{
			var issuers = new OrderedSet<X509Certificate2>(new CertificateComparer());
			foreach (var loc in StoreLocations)
			{
				foreach (var name in StoreNames)
				{
					if(name == StoreName.My && loc == StoreLocation.LocalMachine && Common.OperatingSystemDetector.IsUnix)
					{
						// skip
						continue;
					}
					using (var store = new X509Store(name, loc))
					{
						store.Open(OpenFlags.ReadOnly);
						var query = from X509Certificate2 c in store.Certificates
									where AreNamesEqual(c.SubjectName, issuername)
									select c;
						var found = query.Any();
						if (found)
						{
							Trace(Verbose, Common.LogSeverity.debug, "M4993-03: issuer " + TruncateNameForTrace(issuername.Name).Quote() + " found " + query.Count().ToString() + " certificate(s) in key-store (" + name.ToString() + ", " + loc.ToString() + "):",
								query.ToDebugString()
								);
							issuers.AddRange(query);
						}
						else
						{
							Trace(false, Common.LogSeverity.network, "W5003-11: issuer " + TruncateNameForTrace(issuername.Name).Quote() + " not found in key-store (" + name.ToString() + ", " + loc.ToString() + ").");
						}
					}
				}
			}
			return issuers;
		}
	}
}
