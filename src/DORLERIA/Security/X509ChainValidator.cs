/*
 * Builds and validates a certificate chain from a fixed set of certificates. The first read of
 * CertificateChain runs ValidateChain once through a Lazy. It picks the end certificate, accepts
 * it alone if it is self-signed, and otherwise runs ChainBuilder with this object as its
 * ICertificateStore. The builder then calls back into FindIssuers and IsTrustedRoot. FindIssuers
 * matches candidates by issuer name and then by key identifier, falling back to AIA fetching when
 * none are left. Subclasses supply issuer lookup, root trust and AIA handling through the virtual
 * hooks.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Security.Cryptography.X509Certificates;
using System.Linq;
using DORLERIA.Security.Chain;
using Serialization.BER;
using DORLERIA.Security.Abstract;
using Common;
using static Common.StringExtensions;
using DORLERIA.Security;

namespace DORLERIA.Security {
    public class X509ChainValidator : ChainValidator, ICertificateStore {
        /// <summary>
        /// Lazy created with a factory caches an exception thrown by ValidateChain, so every later
        /// read of CertificateChain, and Error, sees that same exception.
        /// </summary>
        private Lazy<X509Certificate2[]> _selectedchain;
        private readonly X509Certificate2[] _givencerts;
        /// <summary>
        /// Stays null when the end certificate is self-signed or validation throws, so Status can
        /// be null.
        /// </summary>
        private X509ChainStatusFlags[] _beststatus;

        public override X509Certificate2[] CertificateChain => _selectedchain.Value;
        public override IEnumerable<X509ChainStatusFlags> Status => _beststatus;
        public Exception Error => GetError();
        public bool EnableAIARetrieval { get; set; } = true;
        public ChainPolicy Policy { get; set; }

        public X509ChainValidator(IEnumerable<X509Certificate2> argcerts) {
            argcerts = argcerts ?? throw new ArgumentNullException(nameof(argcerts));
            // Copied to an array so the candidate set is fixed at construction.
            _givencerts = argcerts.ToArray();
            _selectedchain = new Lazy<X509Certificate2[]>(ValidateChain);
        }

        private X509Certificate2[] ValidateChain() {
            X509Certificate2 cert = null;
            X509Certificate2[] result = null;
            Exception error = null;
            // Only a warning is logged; validation still runs synchronously on the current thread.
            if(SynchronizationContext.Current != null) {
                Warning(true, "W5124-04: chain validation not in a waitable context.");
            }
            try {
                cert = SelectEndCertificate(_givencerts);
                // A self-signed end certificate is returned as a one-element chain without policy,
                // builder or trust check.
                if(cert.IsSelfSigned()) {
                    result = new X509Certificate2[] { cert };
                } else {
                    // The chosen policy is kept on the instance, and FindIssuers passes it to the
                    // AIA fetcher during Build.
                    Policy = Policy ?? SelectPolicy();
                    ChainBuilder builder = new ChainBuilder(this);
                    ChainResult chain = builder.Build(cert, Policy);
                    Trace(Verbose, "M5072-10: found " + chain.Candidates.Count.ToString() + " chain(s):",
                        chain.Candidates.Select(t => t.Item2.ToSeparatorList() + "\n" + t.Item1.ToDebugString()).ToArray());
                    // A result without BestStatus is reported as PartialChain.
                    _beststatus = chain.BestStatus?.ToArray() ?? new X509ChainStatusFlags[] { X509ChainStatusFlags.PartialChain };
                    // An invalid chain yields null rather than an exception, so CertificateChain
                    // reads null while Error stays null.
                    result = chain.IsValid ? chain.BestChain.ToArray() : null;
                }
            } catch(Exception x) {
                error = x;
                // Rethrown so the Lazy caches it, while the finally block still logs the attempt
                // at error severity.
                throw;
            } finally {
                // Severity is error on an exception, warning when no chain was produced, and
                // notice on success.
                Trace(Verbose || ShowSummary, error != null ? LogSeverity.error : (result == null ? LogSeverity.warning : LogSeverity.notice),
                    "M5072-10: certificate " + cert?.ToPrintableString() + " chain building " + (result != null ? "successful" : "failed") + ":", _givencerts.ToDebugString(),
                    (result != null ? result.ToDebugString() : null), Log.GetStackTrace());
            }
            return result;
        }

        IEnumerable<X509Certificate2> ICertificateStore.FindIssuers(X509Certificate2 cert) {
            var issuers = TryGetIssuerCertificates(cert);
            var keyid = GetAuthorityKeyIdentifier(cert);
            if(keyid != null) {
                // The key-identifier filter is deferred. For example, a same-name certificate
                // whose SKI differs from the AKI, or which has no SKI, is dropped. Without an AKI,
                // every name match is kept.
                issuers = issuers.Where(c => MatchSubjectKeyIdentifier(c, keyid));
            } else {
                Warning("W5072-05: certificate " + cert.Subject.Quote() + " has no AKI.");
            }
            bool found = issuers.Any();
            // AIA is tried only when no local candidate survives. The fetched certificates replace
            // the empty set without the AKI filter, and are reported to OnAiaCertificates.
            if(!found && EnableAIARetrieval) {
                issuers = new AiaFetcher().FetchIssuers(cert, Policy);
                OnAiaCertificates(issuers);
            }
            found = issuers.Any();
            if(!found) {
                Trace(true, LogSeverity.warning, "M5072-06: issuer " + TruncateNameForTrace(cert.Issuer).Quote()
                    + " was NOT found in store.");
            } else {
                Trace(Verbose, LogSeverity.debug, "M5072-09: issuer " + TruncateNameForTrace(cert.Issuer).Quote()
                    + " found " + issuers.Count().ToString() + " candidate(s):", issuers.ToDebugString());
            }
            return issuers;
        }

        bool ICertificateStore.IsTrustedRoot(X509Certificate2 cert) {
            return OnIsTrustedRoot(cert);
        }

        protected virtual IEnumerable<X509Certificate2> TryGetIssuerCertificates(X509Certificate2 cert) {
            return from c in _givencerts
                   where AreNamesEqual(c.SubjectName, cert.IssuerName)
                   select c;
        }

        protected virtual void OnAiaCertificates(IEnumerable<X509Certificate2> certs) {
        }

        /// <summary>
        /// By default no root is trusted, so a subclass must override this to accept chains that
        /// end in a root.
        /// </summary>
        protected virtual bool OnIsTrustedRoot(X509Certificate2 cert) {
            Warning("M5072-17: root certificate " + cert.GetCertHashString() + " is NOT trusted.");
            return false;
        }

        private ChainPolicy SelectPolicy() {
            ChainPolicy result = new ChainPolicy();
            return result;
        }

        /// <summary>
        /// Prefers end-entity certificates, and otherwise self-signed ones. For example, a leaf and
        /// a root gives the leaf; a root and an intermediate with no leaf gives the root. Two
        /// leaves throw. If neither group has a member, the first certificate is used, and an empty
        /// input throws.
        /// </summary>
        public static X509Certificate2 SelectEndCertificate(IEnumerable<X509Certificate2> certs) {
            int count;
            X509Certificate2 result;
            List<X509Certificate2> ends = certs.Where(c => c.IsEndEntity()).ToList();
            if((count = ends.Count) == 0) {
                ends = certs.Where(c => c.IsSelfSigned()).ToList();
                count = ends.Count;
            }
            switch(count) {
                case 0:
                    result = certs.FirstOrDefault() ?? throw new ApplicationException("E5072-03: end-certificate not found.");
                    break;
                case 1:
                    result = ends.First();
                    break;
                default:
                    throw new ApplicationException("E5072-04: multiple end-certificates.");
            }
            return result;
        }

        private Byte[] GetAuthorityKeyIdentifier(X509Certificate2 cert) {
            Byte[] result = null;
            // This is the Authority Key Identifier extension. The value is the content of its
            // first child tagged CS0P, or null when the extension or that child is absent.
            var extension = cert.Extensions["2.5.29.35"];
            if(extension != null) {
                var bn = BERNode.Parse(extension.RawData);
                foreach(var node in bn.Nodes) {
                    if(node.Tag == UniversalTags.CS0P) {
                        result = node.Value;
                        break;
                    }
                }
            }
            return result;
        }

        private Boolean MatchSubjectKeyIdentifier(X509Certificate2 issuercert, Byte[] keyid) {
            bool result;
            // An issuer without an SKI never matches.
            if(issuercert.GetSKI() is Byte[] skivalue) {
                result = keyid.SequenceEqual(skivalue);
            } else {
                result = false;
            }
            return result;
        }

        protected Boolean AreNamesEqual(X500DistinguishedName left, X500DistinguishedName right)
            => DistinguishedNameComparer.AreEqual(left, right);

        private Exception GetError() {
            Exception result = null;
            try {
                // The value is discarded; the read only forces validation so a cached exception
                // can be caught.
                _ = CertificateChain;
            } catch(Exception e) {
                result = e;
            }
            return result;
        }

        /// <summary>
        /// Applies the same AKI filter as FindIssuers, then keeps only issuers whose key verifies
        /// the certificate's signature. There is no AIA fallback, and both filters run lazily when
        /// the result is enumerated.
        /// </summary>
        protected IEnumerable<X509Certificate2> CheckIssuerCertificates(X509Certificate2 cert, IEnumerable<X509Certificate2> issuers) {
            var keyid = GetAuthorityKeyIdentifier(cert);
            if(keyid != null) {
                issuers = issuers.Where(c => MatchSubjectKeyIdentifier(c, keyid));
            } else {
                Warning("W5072-05: certificate " + cert.Subject.Quote() + " has no AKI.");
            }
            issuers = issuers.Where(i => X509SignatureValidator.CheckSignature(cert, i));
            return issuers;
        }
    }
}
