/*
 * Extension methods that read identity data out of X.509 certificates and the security contexts
 * that hold them, and format certificates and chains as text for logs. Context-level calls resolve
 * the certificate through GetX509Certificate2, which only yields one for a PfxSecurityCredential
 * with an end certificate. Certificate-level parsing uses the framework extension classes where
 * possible and BERNode for raw DER structures. No state is shared between calls.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

using Common;
using Serialization.BER;
using DORLERIA.Security.Data;

using Security.Context;
using Security.X509;
using Security.P4661;

namespace DORLERIA.Security
{
    public static class PfxCredentialExtensions
	{
        /// <summary>
        /// Access-method OID used by GetAIALocations when the caller passes none.
        /// </summary>
        public const string CaIssuersOID = "1.3.6.1.5.5.7.48.2"; 
        public static P4661CertificateExtension GetDORLERIACertExtension(this X509Certificate2 certificate)
		{
			P4661CertificateExtension ext = null;
			// The first extension with this OID is used and any later ones are ignored; TryParse's
			// result is returned as is, so callers get null both when the extension is absent and
			// when TryParse returns null.
			var item = certificate.Extensions.Cast<X509Extension>().Where(e=>e.Oid.Value == "1.3.6.1.4.1.64584.4994.1").FirstOrDefault();
			if (null != item)
			{
				ext = P4661CertificateExtension.TryParse(item.RawData);
			}
			return ext;
		}

        public static IEnumerable<string> GetRepositoryURIs(this ISecurityContext security)
        {
			var certificate = security.GetX509Certificate2();
			// Without a certificate the result is an empty array rather than null, so callers can
			// enumerate it directly.
			return (null != certificate) ? certificate.GetRepositoryURIs() : (new string[0]);
        }

		public static IEnumerable<string> GetRepositoryURIs(this X509Certificate2 certificate)
		{
			var ext = certificate.GetDORLERIACertExtension();
			return (null != ext) ? (ext.RepositoryLocations.ToArray()) : (new string[0]);
		}

		/// <summary>
		/// With nothrow false, any context that is not a PfxSecurityCredential, or has no end
		/// certificate, raises ArgumentException instead of returning null.
		/// </summary>
		public static X509Certificate2 GetX509Certificate2(this ISecurityContext security, bool nothrow = false)
        {
			if (security is PfxSecurityCredential credential && null != credential.EndCertificate)
			{
				return credential.EndCertificate;
			}
			else if (nothrow)
			{
				return null;
			}
			else throw new ArgumentException("E4536-04: certificate unavailable.");
        }

		/// <summary>
		/// Only PfxSecurityCredential is handled; every other context type raises
		/// NotSupportedException with the context's string form in the message.
		/// </summary>
		public static X509Certificate2Collection GetX509CertificateCollection(this ISecurityContext security)
		{
			if (security is PfxSecurityCredential credential) return credential.AllCertificates;
			else throw new NotSupportedException("E4688-04: credential [" + security + "] was not supported.");
		}

		/// <summary>
		/// Goes through GetX509Certificate2 with nothrow false, so an unsupported context throws
		/// before the null check is reached.
		/// </summary>
		public static string GetCertHashString(this ISecurityContext security)
		{
			string result = null;
			var certificate = security.GetX509Certificate2();
			if (null != certificate)
			{
				result = certificate.GetCertHashString();
			}
			return result;
		}

		/// <summary>
		/// Snapshot of the context's identity; RepositoryURI keeps only the first repository
		/// location, or null when there are none.
		/// </summary>
		public static SecurityStatusResult GetSecurityStatus(this ISecurityContext credential)
		{
			SecurityStatusResult result = new SecurityStatusResult();
			result.KeyID = credential.KeyIdentifier;
			result.UserName = credential.UserName;
			result.RepositoryURI = credential.GetRepositoryURIs().FirstOrDefault();
			result.HasPrivateKey = credential.HasPrivateKey;
			result.CertHashString = credential.GetCertHashString();
			return result;
		}

        /// <summary>
        /// Round-trips a certificate that has a private key through a PFX export and import, so the
        /// returned instance carries its key under PersistKeySet and, when requested, Exportable.
        /// Certificates without a private key come back unchanged.
        /// </summary>
        public static X509Certificate2 ReloadWithPrivateKey(this X509Certificate2 credcert, bool exportable = false)
        {
			if (credcert.HasPrivateKey)
			{
				byte[] credbytes;
				byte[] random = new byte[32];
				// The throwaway password is 32 random bytes in base32 and is only used between the
				// export and the import below.
				RandomNumberGenerator.Create().GetBytes(random);
				string password = random.ToBase32();
				credbytes = credcert.Export(X509ContentType.Pfx, password);
				var keystorageflags = X509KeyStorageFlags.PersistKeySet;
				keystorageflags |= (exportable) ? X509KeyStorageFlags.Exportable : 0;
				credcert = new X509Certificate2(credbytes, password, keystorageflags);
			}
			return credcert;
        }

        public static bool IsEndEntity(this X509Certificate2 cert)
        {
            bool? isCA = null;
            foreach (X509Extension extension in cert.Extensions)
            {
                if(extension.Oid.Value == "2.5.29.19")
                {
                    var basis = (X509BasicConstraintsExtension)extension;
                    isCA = basis.CertificateAuthority;
                    break;
                }
            }
            // GetValueOrDefault is true only when the extension was present and marked CA; an
            // absent extension (null) falls through.
            if(isCA.GetValueOrDefault()) return false;
            if(false == isCA) return true;
            if(cert.IsSelfSigned()) return false;
            if(cert.HasKeyCertSign()) return false;
            return true;
        }

        public static bool IsSelfSigned(this X509Certificate2 cert)
        {
            // Compares the encoded subject and issuer names byte for byte, so names that differ
            // only in encoding do not match.
            return cert.SubjectName.RawData.SequenceEqual(cert.IssuerName.RawData);
        }

        public static bool HasKeyCertSign(this X509Certificate2 cert)
        {
            foreach (X509Extension ext in cert.Extensions)
            {
                // Key usage extension; without it the method returns false.
                if (ext.Oid.Value == "2.5.29.15")
                {
                    var keuse = (X509KeyUsageExtension)ext;
                    return 0 != (X509KeyUsageFlags.KeyCertSign & keuse.KeyUsages);
                }
            }
            return false;
        }

        /// <summary>
        /// Prefers the first subject alternative name; only when there are none does it fall back
        /// to the subject's common name or e-mail attribute.
        /// </summary>
        public static string ExtractUserName(this X509Certificate2 c)
        {
            var names = c.GetSubjectAlternateNames().ToList();
            if(0 == names.Count) {
                names.Add(ExtractCommonName(BERNode.Parse(c.SubjectName.RawData)));
            }
            // When the fallback finds nothing, ExtractCommonName throws instead of returning null.
            if(0 == names.Count) {
                throw new ArgumentException("R5087-17: unable to extract username from X.509 certificate.");
            }
            return names.First();
        }

        private static string ExtractCommonName(BERNode dn)
        {
            string matchdn = null;
            // A distinguished name is a sequence of RDN sets; flattening them yields the attribute
            // SEQUENCEs of type and value, and entries with fewer than two children are skipped.
            foreach(var attribute in dn.Nodes.SelectMany(s=>s.Nodes)
                                             .Where(s=>((GenericTag)s.Tag == (GenericTag)UniversalTags.SEQUENCE) && (2 <= s.Nodes.Count)))
            {
                var type = attribute.Nodes[0].GetObjectIdentifier();
                if(type.CompareTo("2.5.4.3") == 0) {
                    matchdn = attribute.Nodes[1].GetUTF8String(); break;
                }
                if(type.CompareTo("1.2.840.113549.1.9.1") == 0) {
                    matchdn = attribute.Nodes[1].GetUTF8String(); break;
                }
            }
            if(null == matchdn) {
                throw new ArgumentException("E5142-06: unable to extract common-name from distinguished-name.");
            }
            return matchdn;
        }

        public static IEnumerable<string> GetSubjectAlternateNames(this X509Certificate2 c)
        {
            // Every subject alternative name extension is read, and names are yielded lazily in
            // encoding order; entries with other tags are skipped.
            foreach (X509Extension extension in c.Extensions.Cast<X509Extension>().Where(e => e.Oid.Value == "2.5.29.17"))
            {
                var root = BERNode.Parse(extension.RawData);
                foreach (var node in root.Nodes)
                {
                    if ((GenericTag)node.Tag == (GenericTag)UniversalTags.CS1P ) yield return node.GetUTF8String();
                    else if ((GenericTag)node.Tag == (GenericTag)UniversalTags.CS2P ) yield return node.GetUTF8String();
                }
            }
        }

        public static byte[] GetSKIFromExtension(this X509Certificate2 cert)
        {
            byte[] result;
            // Subject key identifier extension; its raw data is an OCTET STRING, and the parsed
            // node's value is the identifier bytes.
            var extension = cert.Extensions["2.5.29.14"];
            if(null != extension) {
                var root = BERNode.Parse(extension.RawData);
                result = root.Value;
            }
            else {
                result = null;
            }
            return result;
        }

        public static byte[] GetSKI(this X509Certificate2 cert)
        {
            // The stored identifier takes precedence; it is computed only when the extension is
            // absent.
            return cert.GetSKIFromExtension() ?? cert.ComputeSKI();
        }

        /// <summary>
        /// Hashes the subject public key bit string with SHA-1. Index 6 of tbsCertificate is the
        /// subjectPublicKeyInfo only when the explicit version field is present (version, serial,
        /// signature, issuer, validity, subject, key).
        /// </summary>
        public static byte[] ComputeSKI(this X509Certificate2 cert)
        {
            var root = BERNode.Parse(cert.RawData);
            var tbscert = root.Nodes[0];
            var pubkey = tbscert.Nodes[6];
            return pubkey.Nodes[1].GetBitString().ToSHA1();
        }

        /// <summary>
        /// Reads the authority information access extension (1.3.6.1.5.5.7.1.1) and yields the
        /// location of every access description whose method OID equals accessmethod.
        /// </summary>
        public static IEnumerable<string> GetAIALocations(this X509Certificate2 cert, string accessmethod = null)
        {
            accessmethod = accessmethod ?? PfxCredentialExtensions.CaIssuersOID;
            var extension = cert.Extensions["1.3.6.1.5.5.7.1.1"];
            if (null != extension)
            {
                var root = BERNode.Parse(extension.RawData);
                foreach (var ad in root.Nodes)
                {
                    var oid = ad.Nodes[0].GetObjectIdentifier();
                    if (oid.ToString() == accessmethod) {
                        yield return ad.Nodes[1].GetUTF8String();
                    }
                }
            }
        }

        /// <summary>
        /// Header line with user name and context type, followed by one line per certificate from
        /// GetX509CertificateCollection; a null context gives null.
        /// </summary>
        public static string ToDebugString(this ISecurityContext s)
        {
            string result = null;
            if (null != s) {
                result = "D5027-11: X.509 " + s.UserName + " [" + s.GetType().Name + "]:\n" +
                    s.GetX509CertificateCollection().ToDebugString();
            }
            return result;
        }

        public static string ToDebugString(this X509Chain chain)
        {
            StringBuilder b = new StringBuilder();
            // Only the first chain status is reported; an empty status list gives the default
            // struct.
            var status = chain.ChainStatus.FirstOrDefault();
            b.AppendFormat("M4687-08: X.509 chain (status: {0}):", status.Status);
            foreach (X509ChainElement elem in chain.ChainElements)
            {
                b.AppendLine();
                // One line per chain element: thumbprint, subject padded to 36 characters, then
                // each element status as "[status]: information" joined by ToSeparatorList.
                b.Append("D4811-19: " + elem.Certificate.GetCertHashString() + " " + elem.Certificate.Subject.PadRight(36) + " " +
                    elem.ChainElementStatus.Select(s=>"["+s.Status.ToString()+"]: "+s.StatusInformation.Trim()).ToSeparatorList());
            }
            return b.ToString();
        }

        public static string ToDebugString(this IEnumerable<X509Certificate2> argument)
        {
            StringBuilder b = new StringBuilder();
            if (null != argument)
            {
                foreach (var c in argument)
                {
                    // Line breaks go only between entries, so the result has no trailing newline.
                    if (0 < b.Length) b.AppendLine();
                    // Each line: thumbprint, key identifier, "o" when subject equals issuer, "*"
                    // when a private key is present, NotBefore date, and the subject cut to 40
                    // characters.
                    b.Append("D4811-69: " + c.GetCertHashString() + " " + global::Security.X509.X509Certificate2Extensions4771.GetKeyIdentifier(c).To20String() + " " + 
                        ((c.Subject == c.Issuer) ? "o" : "-") + (c.HasPrivateKey ? "*" : "-") + " " + 
                        c.NotBefore.ToString("yyyy-MM-dd") + " " + TruncateString(c.Subject));
                }
            }
            else
            {
                b.Append("R5006-02:NullArgument");
            }
            return b.ToString();
        }

        public static string ToDebugString(this X509Certificate2Collection argument)
        {
            // Forwards to the enumerable overload, but reports a null collection with its own
            // code.
            return (null != argument) ? ToDebugString(argument.Cast<X509Certificate2>()) : "R5072-10:NullArgument";
        }

        public static string ToShortDebugString(this X509Certificate2Collection argument)
        {
            StringBuilder b = new StringBuilder();
            // Subjects joined in collection order, for example "CN=leaf <- CN=ca"; an empty
            // collection gives an empty string.
            foreach (var c in argument.Cast<X509Certificate2>())
            {
                if (0 < b.Length) b.Append(" <- ");
                b.Append(c.Subject);
            }
            return b.ToString();
        }

        public static string ToPrintableString(this X509Certificate2 c)
        {
            return (null != c) ? c.GetCertHashString() + " " + c.Subject : null;
        }

        /// <summary>
        /// Strings longer than length are cut to length - 3 characters plus "...", so a
        /// 50-character subject becomes 37 characters and "..." for 40 in total; shorter strings
        /// are returned unchanged.
        /// </summary>
        private static string TruncateString(string argument, int length = 40)
        {
            return (length < argument.Length) ? argument.Substring(0, length - 3) + "..." : argument;
        }

    }
}
