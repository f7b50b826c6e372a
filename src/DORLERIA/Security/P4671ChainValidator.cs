/*
 * Builds and validates an X.509 certificate chain from a caller-supplied set of certificates,
 * computing everything lazily from a copy of that set. The constructor only wires up three Lazy
 * values. Reading CertificateChain, which Build does, runs ValidateChain, and that in turn forces
 * SignedBy: a map from each certificate to the issuer whose key verifies its signature. From that
 * map the single end certificate is chosen, and the chain is then built either by the platform
 * X509Chain or by walking SignedBy up to a self-signed root, checking each certificate. The static
 * UseBuiltIn flag picks between the two and is read at the moment the chain is first computed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Common;
using Serialization.BER;

namespace DORLERIA.Security
{
    /// <summary>
    /// This class tries to apply certificate validation according to P.4671* standards.
    /// </summary>
    public class P4671ChainValidator : Abstract.ChainValidator
    {
        /// <summary>
        /// Lazy map from subject name to one certificate with that subject; built once by
        /// ValidateNames on first access of Names.
        /// </summary>
        private readonly System.Lazy<System.Collections.Generic.IReadOnlyDictionary<string, X509Certificate2>>
            _names;

        /// <summary>
        /// Lazy map from a certificate to the certificate that signed it, built by
        /// ValidateSignedBy; ValidateChain and CheckCertificate both rely on it.
        /// </summary>
        private readonly System.Lazy<System.Collections.Generic.IReadOnlyDictionary<X509Certificate2, X509Certificate2>>
            _signedby;

        /// <summary>
        /// Lazy chain result; a Lazy built from a factory caches an exception as well, so a failed
        /// validation fails the same way on every later access.
        /// </summary>
        private readonly System.Lazy<X509Certificate2[]> _chain;

        protected System.Collections.Generic.IReadOnlyDictionary<string, X509Certificate2> Names =>
            this._names.Value;

        protected X509Certificate2[] GivenCertificates { get; }
        protected System.Collections.Generic.IReadOnlyDictionary<X509Certificate2, X509Certificate2> SignedBy => this._signedby.Value;

        public override X509Certificate2[] CertificateChain => this._chain.Value;

        /// <summary>
        /// If set, the built-in chain building is used instead of the platform chain building.
        /// </summary>
        public static bool UseBuiltIn { get; set; }

        /// <summary>
        /// Enables the AIA (Authority Information Access) lookup.
        /// </summary>
        public static bool EnableAIALookup { get; set; } = false;

        public override System.Collections.Generic.IEnumerable<X509ChainStatusFlags> Status { get; }

        /// <summary>
        /// Rejects null or empty input up front, so the lazy factories can assume at least one
        /// certificate.
        /// </summary>
        public P4671ChainValidator(X509Certificate2[] certcol)
        {
            if (certcol == null) throw new ArgumentNullException(nameof(certcol));
            if (certcol.Length < 1)
                throw new ArgumentException("E5043-05: certificate required.");

            // Copies the input array so that later changes by the caller do not affect the lazily
            // computed results.
            this.GivenCertificates = certcol.ToArray();
            this._names = new System.Lazy<IReadOnlyDictionary<string, X509Certificate2>>(this.ValidateNames);
            this._signedby =
                new System.Lazy<IReadOnlyDictionary<X509Certificate2, X509Certificate2>>(this.ValidateSignedBy);
            this._chain = new System.Lazy<X509Certificate2[]>(this.ValidateChain);
        }

        /// <summary>
        /// Flattens the collection into an array and hands it to the array constructor, which does
        /// all the checks.
        /// </summary>
        public P4671ChainValidator(X509Certificate2Collection certcol) : this(certcol.Cast<X509Certificate2>().ToArray())
        {
        }

        /// <summary>
        /// Groups the given certificates by subject and keeps the one with the latest NotAfter; for
        /// example, two certificates with the same subject that expire in different years leave
        /// only the later-expiring one.
        /// </summary>
        private System.Collections.Generic.IReadOnlyDictionary<string, X509Certificate2> ValidateNames()
        {
            var result = this.GivenCertificates.Cast<X509Certificate2>().GroupBy(c => c.Subject)
                .ToDictionary(g => g.Key, g => g.OrderByDescending(c => c.NotAfter).First());
            return result;
        }

        /// <summary>
        /// Records issuer as the signer of subject; when a signer is already recorded, the one with
        /// the later NotAfter wins, and on a tie the existing entry is kept.
        /// </summary>
        private void AddSignedBy(System.Collections.Generic.Dictionary<X509Certificate2, X509Certificate2> result,
            X509Certificate2 subject, X509Certificate2 issuer)
        {
            // Check if the subject already has a signer
            if (result.TryGetValue(subject, out var existingIssuer))
            {
                // If there is an existing signer, check which is "better"
                if (existingIssuer.NotAfter < issuer.NotAfter)
                {
                    result[subject] = issuer;
                }
                else
                {
                    // Retain with most distant expiration
                }
            }
            else
            {
                // New signer
                result.Add(subject, issuer);
            }
        }

        /// <summary>
        /// Worklist resolution of signers: each queued certificate is taken once, a self-signed one
        /// is mapped to itself only if its own key verifies it, and any other is mapped to the
        /// first candidate issuer that verifies its signature. Certificates with no verifying
        /// issuer get no entry.
        /// </summary>
        private System.Collections.Generic.IReadOnlyDictionary<X509Certificate2, X509Certificate2> ValidateSignedBy()
        {
            var signedby = new System.Collections.Generic.Dictionary<X509Certificate2, X509Certificate2>();
            // Set of certificate hashes already queued; it keeps an issuer returned by
            // TryGetIssuerCertificates from being queued twice.
            var map = new System.Collections.Generic.Dictionary<string, X509Certificate2>();
            var subjects = new Common.Collections.OrderedSet<X509Certificate2>(this.GivenCertificates);
            foreach (var c in this.GivenCertificates)
            {
                map[c.GetCertHashString()] = c;
                subjects.Add(c);
            }

            while (true)
            {
                // The loop ends when RemoveFirst returns null, which is treated as an empty
                // worklist.
                var subject = subjects.RemoveFirst();
                if (subject == null)
                    break;

                if (this.CertificateIsSelfSigned(subject))
                {
                    if (X509SignatureValidator.CheckSignature(subject, subject))
                        this.AddSignedBy(signedby, subject, subject);
                    continue;
                }

                int countIssuerChecks = 0;
                // Candidates are matched by subject name only and tried newest NotBefore first;
                // the loop stops at the first one whose signature check succeeds.
                foreach (var issuer in this.TryGetIssuerCertificates(subject.Issuer)
                             .OrderByDescending(i => i.NotBefore))
                {
                    if (X509SignatureValidator.CheckSignature(subject, issuer))
                    {
                        this.AddSignedBy(signedby, subject, issuer);
                        // A verified issuer that is new is queued so that its own signer is
                        // resolved too; this matters when an override of TryGetIssuerCertificates
                        // returns certificates outside the given set.
                        if (!map.ContainsKey(issuer.GetCertHashString()))
                        {
                            map.Add(issuer.GetCertHashString(), issuer);
                            subjects.Add(issuer);
                        }

                        countIssuerChecks++;
                        break;
                    }
                }
            }

            return signedby;
        }

        /// <summary>
        /// Looks up the Authority Information Access extension by its OID, parses it as BER and
        /// traces the access-method OID and contents of each entry; it yields nothing when the
        /// extension is absent.
        /// </summary>
        public IEnumerable<string> GetAiaUrls(X509Certificate2 cert)
        {
            var extension = cert.Extensions["1.3.6.1.5.5.7.1.1"];
            if (extension == null)
                yield break;

            var extensionNode = Serialization.BER.BERNode.Parse((extension).RawData);
            foreach (var method in extensionNode.Nodes)
            {
                var methodoid = method.Nodes[0].GetObjectIdentifier();
                Trace(true, Common.LogSeverity.restraint, $"M5071-07: AIA method {methodoid}:",
                   method.ToPrettyString());
            }
        }

        /// <summary>
        /// Default issuer lookup searches only the given certificates by exact subject string;
        /// subclasses can override it to supply issuers from elsewhere.
        /// </summary>
        protected virtual IEnumerable<X509Certificate2> TryGetIssuerCertificates(string issuername)
        {
            foreach (var issuer in this.GivenCertificates.Where(c => c.Subject == issuername))
                yield return issuer;
        }

        private IEnumerable<X509Certificate2> ValidateChain_Platform(X509Certificate2 endcert)
        {
            Trace(this.Verbose, Common.LogSeverity.debug,
                $"M5042-03: certificate {endcert.Subject.Quote()} chain (platform) based on {this.GivenCertificates.Count()} certificate(s) ...",
                new X509Certificate2Collection(this.GivenCertificates).ToDebugString(), Common.Log.GetStackTrace());

            // The given certificates go into ExtraStore so the platform can use them as
            // intermediates; the chain object is disposed when the method returns.
            using var x509Chain = new X509Chain { ChainPolicy = this.GetChainPolicy() };
            x509Chain.ChainPolicy.ExtraStore.AddRange(new X509Certificate2Collection(this.GivenCertificates));
            // A failed Build logs the platform's chain status and throws, so the Lazy chain stores
            // the exception and Build reports false.
            if (!x509Chain.Build(endcert))
            {
                Warning(true, $"E5042-01: certificate {endcert.Subject.Quote()} chain validation failed:",
                    x509Chain.ToDebugString());
                throw new ApplicationException($"E5042-01: chain validation UNSUCCESSFUL.");
            }

            // ChainElements are ordered from the end certificate up to the root, so the result has
            // the same order as the built-in path.
            var result = x509Chain.ChainElements.Cast<X509ChainElement>().Select(e => e.Certificate).ToArray();
            this.PostValidateChain(result, x509Chain);
            Trace(this.Verbose, Common.LogSeverity.success,
                $"M5042-03: certificate {endcert.Subject.Quote()} chain (platform) building successful:",
                new X509Certificate2Collection(result).ToDebugString());
            return result;
        }

        /// <summary>
        /// Iterator that yields the end certificate and then each signer until it reaches a
        /// self-signed root. Because it runs lazily, CheckCertificate failures and a missing issuer
        /// surface while the caller is enumerating.
        /// </summary>
        private IEnumerable<X509Certificate2> ValidateChain_BuiltIn(X509Certificate2 endcert)
        {
            /* We follow the chain from the end certificate to the top */
            var roots = new Common.Collections.OrderedSet<X509Certificate2>(this.SignedBy
                .Where(p => this.CertificatesAreEqual(p.Key, p.Value)).Select(p => p.Value));

            var iter = endcert;
            yield return this.CheckCertificate(iter);
            // Roots are the certificates that SignedBy maps to themselves. A certificate with no
            // recorded signer throws instead of ending the walk.
            while (!roots.Contains(iter))
            {
                if (this.SignedBy.TryGetValue(iter, out var signer))
                {
                    iter = this.CheckCertificate(signer);
                    yield return iter;
                }
                else
                {
                    throw new Exceptions.CertificateMissingException(
                        $"E4812-05: issuer {iter.Issuer.Quote()} certificate unavailable.");
                }
            }
        }

        private X509Certificate2[] ValidateChain()
        {
            // Shortcut only for a single self-signed certificate: its signature is checked against
            // itself and it is returned alone, without the end-certificate search.
            var first = this.GivenCertificates.Length == 1 ? this.GivenCertificates.First() : null;
            if (first != null && first.Subject == first.Issuer)
            {
                Trace(Verbose, Common.LogSeverity.debug,
                    $"M4993-55: certificate {first.Subject.Quote()} is self-signed:",
                      new X509Certificate2Collection(this.GivenCertificates).ToDebugString(), Common.Log.GetStackTrace());
                if (!X509SignatureValidator.CheckSignature(first, first))
                    throw new ApplicationException($"E5042-01: chain validation UNSUCCESSFUL.");
                return new List<X509Certificate2> { this.CheckCertificate(first) }.ToArray();
            }

            List<X509Certificate2> result;
            if (this.GivenCertificates.Length != 0)
            {
                var IS_BUILTIN_VALIDATOR = UseBuiltIn;
                Trace(this.Verbose, Common.LogSeverity.debug,
                    $"M4993-05: certificate {this.GivenCertificates.First().Subject.Quote()} chain based on {this.GivenCertificates.Count()} certificate(s) using {(IS_BUILTIN_VALIDATOR ? "proprietary" : "platform")} validator:",
                    new X509Certificate2Collection(this.GivenCertificates).ToDebugString(),
                    Common.Log.GetStackTrace());
                // Find the single (usually) reference certificate which is included in this chain.
                var endcert = this.GivenCertificates.Where(c => !this.SignedBy.Values.Contains(c));
                switch (endcert.Count())
                {
                    case 0:
                        throw new ArgumentException("E5024-12: end certificate not found.");

                    case 1:
                        result = new List<X509Certificate2>();
                        // Use the builtin certificate building, if so configured.
                        if (IS_BUILTIN_VALIDATOR)
                        {
                            result.AddRange(this.ValidateChain_BuiltIn(endcert.First()));
                        }
                        else
                        {
                            result.AddRange(this.ValidateChain_Platform(endcert.First()));
                        }

                        break;

                    default: // all other cases..
                        throw new ArgumentException(
                            $"E5024-13: multiple end certificates:\n{new X509Certificate2Collection(endcert.ToArray()).ToDebugString()}");
                }
            }
            else
            {
                throw new InvalidOperationException($"E4812-10: certificate required.");
            }

            return result.ToArray();
        }

        /// <summary>
        /// Forces the lazy chain and turns any exception into a logged warning and a false result.
        /// </summary>
        public override bool Build()
        {
            try
            {
                _ = this.CertificateChain;
                return true;
            }
            catch (Exception ex)
            {
                this.Warning($"W4812-07: chain validation failed: {ex.Message}", ex);
                return false;
            }
        }

        #region 1:1 copy from the default implementation.

        /// <summary>
        /// Returns chain policy settings for certificate chain validation.
        /// </summary>
        /// <returns></returns>
        protected override X509ChainPolicy GetChainPolicy()
        {
            // Revocation is not checked; the timeout bounds any URL retrieval the platform
            // performs while building.
            var chainPolicy = new X509ChainPolicy
            {
                RevocationMode = X509RevocationMode.NoCheck,
                /* https://docs.microsoft.com/en-us/windows/win32/api/wincrypt/
                 * ns-wincrypt-cert_chain_policy_para#remarks
                 * Do not specify MICROSOFT_ROOT_CERT_CHAIN_POLICY in the
                 * pvExtraPolicyPara member of the CERT_CHAIN_POLICY_PARA
                 * structure, because this causes incomplete chains on x86
                 * systems, which were causing all chain building to fail.
                 * Instead, use the policy established by X509ChainPolicy
                 * class's static Empty property.
                 * 
                 *  Note if seeing complete-chain-errors then additional roots are required
                 */
                UrlRetrievalTimeout = TimeSpan.FromSeconds(7)
            };
            return chainPolicy;
        }

        protected override void PostValidateChain(X509Certificate2[] result, X509Chain chain)
        {
        }

        #endregion

        /// <summary>
        /// Returns its argument unchanged when it passes, so callers can check and yield a
        /// certificate in one step; each failure throws.
        /// </summary>
        private X509Certificate2 CheckCertificate(X509Certificate2 argument)
        {
            // Each certificate must be within its validity period, an issuer must be an authority
            // that may sign certificates, and the chain must end in a trusted root.
            var now = DateTime.Now;
            // X509Certificate2 reports NotBefore and NotAfter in local time, which matches
            // DateTime.Now.
            if (now < argument.NotBefore || now > argument.NotAfter)
                throw new ApplicationException($"E5042-02: certificate {argument.Subject.Quote()} is not within its validity period.");
            // Authority checks apply only to a certificate that signed some other certificate, not
            // just itself. Without a basic constraints extension, a certificate of version 3 or
            // later is rejected; with one, it must mark a CA. A key usage extension, if present,
            // must include KeyCertSign.
            if (this.SignedBy.Any(p => p.Value == argument && p.Key != argument))
            {
                var constraints = argument.Extensions.OfType<X509BasicConstraintsExtension>().FirstOrDefault();
                var usage = argument.Extensions.OfType<X509KeyUsageExtension>().FirstOrDefault();
                if ((constraints == null ? 3 <= argument.Version : !constraints.CertificateAuthority) || (usage != null && (usage.KeyUsages & X509KeyUsageFlags.KeyCertSign) == 0))
                    throw new ApplicationException($"E5042-04: certificate {argument.Subject.Quote()} is not valid for signing certificates.");
            }
            // Any self-signed certificate reached must also be known to PfxRootCertificates,
            // otherwise a trust exception is thrown.
            if (this.CertificateIsSelfSigned(argument) && !PfxRootCertificates.Instance.IsRootCertificate(argument))
                throw new Exceptions.CertificateTrustException($"E5050-06: certificate {argument.Subject.Quote()} is not a trusted root.", null);
            return argument;
        }

        /// <summary>
        /// Two certificates count as equal when their hash strings match, regardless of whether
        /// they are the same object.
        /// </summary>
        bool CertificatesAreEqual(X509Certificate2 a, X509Certificate2 b)
        {
            return a.GetCertHashString() == b.GetCertHashString();
        }

        /// <summary>
        /// Self-signed is judged by comparing subject and issuer names only; callers verify the
        /// signature separately.
        /// </summary>
        private bool CertificateIsSelfSigned(X509Certificate2 cert) => cert.Subject == cert.Issuer;
    }
}
