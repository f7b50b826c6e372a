/*
 * Extension methods that convert X.509 credentials to and from serialized credential data, derive
 * public-key identifiers, and sign and verify blocks with RSA, SHA-256 and PKCS#1 v1.5 padding.
 * Signing and validation both rebuild the to-be-signed bytes through GetBlockTBSContent, a DER
 * serialization of a copied block, so signer and verifier must use the same extra records. Key
 * identifiers come from GetKeyIdentifierNoCache and are kept in a static dictionary that all
 * threads share under a lock. Only X.509 credentials are handled; any other credential kind raises
 * an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

using Common;

using Serialization.BER;

using MIBEVIA.Converters;
using MIBEVIA.Data;
using MIBEVIA.Data.Abstract;
using MIBEVIA.Data.Credentials;
using MIBEVIA.Data.Network;
using MIBEVIA.Security;
using MIBEVIA.Serialization;

namespace MIBEVIA.Converters
{
    public static class SecurityConverter
    {
        /// <summary>
        /// Wraps the certificate's raw DER bytes in X509CredentialData. GetCredential rebuilds a
        /// credential from those same bytes.
        /// </summary>
        public static CredentialData GetCredentialData(this ICredential credential)
        {
            // Without this check, a null credential would fail the type test below and be reported
            // as NotSupportedException instead of ArgumentNullException.
            credential = credential ?? throw new ArgumentNullException(nameof(credential));

            CredentialData cdata;
            if (credential is ICredentialX509 cx509)
            {
                cdata = new X509CredentialData()
                    {
                        Content = cx509.RawData,
                    };
            }
            else
            {
                throw new NotSupportedException($"E5069-06: unable to extract credential data from [{credential}].");
            }

            return cdata;
        }

        /// <summary>
        /// Exports the certificate as Base64 with a line break every 76 characters. Only the
        /// concrete X509Credential qualifies. A null credential also fails the type test, so it
        /// gets ArgumentException.
        /// </summary>
        public static string ToBase64(this ICredential credential)
        {
            if (credential is X509Credential)
            {
                return System.Convert.ToBase64String(((X509Credential)credential).Certificate.RawData, Base64FormattingOptions.InsertLineBreaks);
            }
            else
            {
                throw new ArgumentException("E5063-17: X.509 credential required.");
            }
        }

        /// <summary>
        /// Computes the identifier on the first request for a certificate and stores it. The lookup
        /// and the computation both run under the lock, so other callers wait while a certificate
        /// is being parsed. Every caller for the same certificate receives the same cached array.
        /// </summary>
        public static byte[] GetKeyIdentifier(this X509Certificate2 certificate)
        {
            byte[] data;
            lock (_certkeyids)
            {
                if (!_certkeyids.TryGetValue(certificate, out data))
                {
                    data = certificate.GetKeyIdentifierNoCache();
                    _certkeyids.Add(certificate, data);
                }
            }
            return data;
        }

        /// <summary>
        /// Hashes the whole subjectPublicKeyInfo element with ToSHA1. The identifier therefore
        /// depends only on the key and its algorithm, not on the subject, issuer or validity.
        /// </summary>
        public static byte[] GetKeyIdentifierNoCache(this X509Certificate2 certificate)
        {
            /*
                Certificate  ::=  SEQUENCE  {
                     tbsCertificate       TBSCertificate,
                     signatureAlgorithm   AlgorithmIdentifier,
                     signature            BIT STRING  }

                TBSCertificate  ::=  SEQUENCE  {
                    version         [0]  EXPLICIT Version DEFAULT v1,
                    serialNumber         CertificateSerialNumber,
                    signature            AlgorithmIdentifier,
                    issuer               Name,
                    validity             Validity,
                    subject              Name,
                    subjectPublicKeyInfo SubjectPublicKeyInfo,
                    issuerUniqueID  [1]  IMPLICIT UniqueIdentifier OPTIONAL,
                                                  -- If present, version MUST be v2 or v3
                    subjectUniqueID [2]  IMPLICIT UniqueIdentifier OPTIONAL,
                                                  -- If present, version MUST be v2 or v3
                    extensions      [3]  EXPLICIT Extensions OPTIONAL
                                                  -- If present, version MUST be v3 }
             */

            var certben = BERNode.Parse(certificate.GetRawCertData());
            var tbscert = certben.Nodes[0];
            // Index 6 counts the explicit [0] version as child 0, then serial 1, signature 2,
            // issuer 3, validity 4 and subject 5. It therefore lands on subjectPublicKeyInfo only
            // when the certificate encodes a version field.
            var tbspubkey = tbscert.Nodes[6];

            return tbspubkey.GetOuterBytes().ToSHA1();
        }

        /// <summary>
        /// Null throws ArgumentNullException. Credentials that are not X.509 throw
        /// NotSupportedException.
        /// </summary>
        public static SubjectKeyIdentifierData GetSubjectKeyIdentifier(this ICredential credential)
        {
            credential = ValidateCredential(credential);

            SubjectKeyIdentifierData cdata;
            if (credential is ICredentialX509 cx509)
            {
                cdata = new SubjectKeyIdentifierData()
                    {
                        KeyIdentifier = cx509.Certificate.GetKeyIdentifier(),
                    };
            }
            else
            {
                throw new NotSupportedException($"E5069-11: credential [{credential}] was not supported.");
            }

            return cdata;
         }

        /// <summary>
        /// Equal only when CompareS returns 0. A null keyid throws when its KeyIdentifier is read.
        /// </summary>
        public static bool Match(this SubjectKeyIdentifierData keyid, SubjectKeyIdentifierData other)
        {
            return ByteArrayComparer.CompareS(keyid.KeyIdentifier, other.KeyIdentifier) == 0;
        }

        /// <summary>
        /// X509CredentialData must equal the full certificate bytes, while SubjectKeyIdentifierData
        /// only needs the same public key. A renewed certificate over the same key pair matches the
        /// second form but not the first. Credentials that are not X.509 are rejected before cdata
        /// is examined.
        /// </summary>
        public static bool Match(this ICredential credential, CredentialData cdata)
        {
            credential = ValidateCredential(credential);

            bool match;
            if (credential is ICredentialX509 cx509)
            {
                switch (cdata)
                {
                    case X509CredentialData x509cd:
                        match = ByteArrayComparer.CompareS(cx509.Certificate.RawData, x509cd.Content) == 0;
                        break;

                    case SubjectKeyIdentifierData skeyid:
                        match = GetSubjectKeyIdentifier(cx509).Match(skeyid);
                        break;

                    // Type patterns never match null, so a null cdata reaches this guard and gets
                    // its own message.
                    case var _ when (cdata is null):
                        throw new NotSupportedException("E4571-31: credential data required.");

                    default:
                        throw new NotSupportedException($"E4571-32: credential data [{cdata}] was not supported.");
                }
            }
            else
            {
                throw new NotSupportedException();
            }

            return match;
        }

        /// <summary>
        /// Always opens the credential with ServiceKind.unspecified. SubjectKeyIdentifierData
        /// cannot be turned back into a credential and ends in NotSupportedException.
        /// </summary>
        public static ICredential GetCredential(this CredentialData cdata)
        {
            ICredential credential;
            switch(cdata)
            {
                case X509CredentialData cd:
                    credential = X509Credential.OpenCertificate(new X509Certificate2(cd.Content), ServiceKind.unspecified);
                    break;

                case var _ when (cdata is null):
                    throw new ArgumentNullException(nameof(cdata));

                default:
                    throw new NotSupportedException($"E5062-17: credential data [{cdata}] was not supported.");
            }

            return credential;
        }

        /// <summary>
        /// X509CredentialData goes through GetCredential, which builds a new certificate on every
        /// call. Null matches no pattern and ends in ArgumentException.
        /// </summary>
        public static byte[] GetKeyIdentifier(this CredentialData cdata)
        {
            byte[] keyid;
            switch(cdata)
            {
                case SubjectKeyIdentifierData skid:
                    keyid = skid.KeyIdentifier;
                    break;

                case X509CredentialData x509cd:
                    keyid = GetCredential(x509cd).KeyIdentifier;
                    break;

                default:
                    throw new ArgumentException($"E5064-27: cannot retrieve key-identifier from [{cdata}].");
            }

            return keyid;
        }


        // Returns the stored certificate public key identifiers.
        private static Dictionary<X509Certificate2, byte[]> _certkeyids = new Dictionary<X509Certificate2, byte[]>();

        /// <summary>
        /// A null credential fails the type test, so it raises NotSupportedException.
        /// </summary>
        public static X509Certificate2 GetCertificate(this ICredential credential)
        {
            if (credential is ICredentialX509)
            {
                return ((ICredentialX509)credential).Certificate;
            }
            else
            {
                throw new NotSupportedException();
            }
        }

        /*
         * Retrieves the embedded ServiceKindExtension from the specified certificate.
         */
        public static ServiceKindExtension GetServiceKindExtension(this X509Certificate2 c)
        {
            // Stays null when no extension carries the OID below. If several do, only the first is
            // decoded.
            ServiceKindExtension ext = null;
            var extstmp = c.Extensions.Cast<X509Extension>().Where(e => e.Oid.Value == "1.3.6.1.4.1.64584.5083.2.1");
            var extlist = extstmp.FirstOrDefault();
            if (extlist != null)
            {
                ext = new ServiceKindExtension(extlist.RawData, false);
            }
            return ext;
        }

        /// <summary>
        /// Only Previous, Sequence and Records are copied into a fresh Block, so any other state on
        /// the source block stays out of the signed bytes.
        /// </summary>
        public static byte[] GetBlockTBSContent(this Block block, params Record[] extrarecords)
        {
            var copy = new Block()
                {   Previous = block.Previous,
                    Sequence = block.Sequence,
                    Records = block.Records.ToList(), };
            // Because the records were copied with ToList, the caller's block is untouched. For
            // example, 3 records plus 1 extra serialize as 4, and the original block still holds
            // 3.
            copy.Records.AddRange(extrarecords);
            var content = BlockSerializerDER.SerializeToArray(copy);
            return content;
        }

        /// <summary>
        /// Gives the precomputed hash that ComputeSignatureHash and ValidateSignatureHash expect.
        /// </summary>
        public static byte[] GetBlockTBSHash(this Block block, params Record[] extrarecords) => block.GetBlockTBSContent(extrarecords).ToSHA256();

        /*
         * Computes a digital signature using the specified credential.
         */
        public static byte[] ComputeSignatureHash(this ICredential credential, byte[] tbshash)
        {
            // tbshash must already be a SHA-256 digest, because SignHash is told SHA256 and does
            // not hash again. The certificate must carry an RSA private key.
            credential = ValidateCredential(credential);

            byte[] hash;
            if (credential is ICredentialX509 cx509)
            {
                using (RSA rsakey = cx509.Certificate.GetRSAPrivateKey())
                {
                    hash = rsakey.SignHash(tbshash, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                }
            }
            else
            {
                throw new NotSupportedException($"E4570-09: credential [{credential}] was not supported for signing.");
            }

            return hash;
        }

        /*
         * Computes a digital signature using the specified credential.
         */
        public static Signature ComputeSignature(this ICredential credential, Block block, Func<byte[], Signature> factory)
        {
            // Signs the content without extra records and leaves it to the caller to build the
            // Signature from the raw bytes.
            byte[] tbscontent = block.GetBlockTBSContent();
            byte[] hash = credential.ComputeSignature(tbscontent);
            return factory(hash);
        }

        /*
         * Computes a digital signature using the specified credential.
         */
        public static byte[] ComputeSignature(this ICredential credential, byte[] tbscontent)
        {
            credential = ValidateCredential(credential);

            byte[] hash;
            // Accepts only the concrete X509Credential, whereas ComputeSignatureHash takes any
            // ICredentialX509.
            if (credential is X509Credential log)
            {
                using (RSA rsakey = log.Certificate.GetRSAPrivateKey())
                {
                    hash = ComputeSignature(rsakey, tbscontent);
                }
            }
            else
            {
                throw new NotSupportedException($"E4570-09: credential [{credential}] was not supported for signing.");
            }

            return hash;
        }

        /// <summary>
        /// SignData hashes tbscontent itself with SHA-256 before signing.
        /// </summary>
        public static byte[] ComputeSignature(RSA rsa, byte[] tbscontent)
        {
            return rsa.SignData(tbscontent, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }

        public static bool ValidateSignature(this ICredential credential, Block block, Signature signature)
        {
            credential = ValidateCredential(credential);

            // The content is rebuilt without extra records. A signature made over extra records
            // must be checked with ValidateSignatureHash over the same hash.
            byte[] tbscontent = block.GetBlockTBSContent();
            bool passed = credential.ValidateSignature(signature, tbscontent);

            return passed;
        }

        /// <summary>
        /// Uses only the public key. A mismatch returns false rather than throwing.
        /// </summary>
        public static bool ValidateSignatureHash(this ICredential credential, byte[] tbshash, byte[] verifydata)
        {
            credential = ValidateCredential(credential);

            bool passed;
            if (credential is ICredentialX509 cx509)
            {
                using (RSA rsakey = cx509.Certificate.GetRSAPublicKey())
                {
                    passed = rsakey.VerifyHash(tbshash, verifydata, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                }
            }
            else
            {
                throw new NotSupportedException($"E4571-29: credential [{credential}] was not supported for signing.");
            }

            return passed;
        }

        /*
         * Validates a digital signature using the specified credential.
         */
        public static bool ValidateSignature(this ICredential credential, Signature signature, byte[] tbscontent)
        {
            credential = ValidateCredential(credential);

            bool passed;
            if (credential is X509Credential log)
            {
                using (RSA rsa = log.Certificate.GetRSAPublicKey())
                {
                    passed = ValidateSignature(rsa, tbscontent, signature.VerifyData);
                }
            }
            else
            {
                throw new NotSupportedException($"E4571-29: credential [{credential}] was not supported for signing.");
            }

            return passed;
        }

        private static bool ValidateSignature(RSA rsa, byte[] tbscontent, byte[] verifydata)
        {
            return rsa.VerifyData(tbscontent, verifydata, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }

        /// <summary>
        /// Uses the platform's cryptographic random generator. A length of 0 gives an empty array;
        /// a negative length throws OverflowException at allocation.
        /// </summary>
        public static byte[] CreateRandomBytes(int length)
        {
            byte[] bytes = new byte[length];
            RandomNumberGenerator rngcsp = RandomNumberGenerator.Create();
            rngcsp.GetBytes(bytes);
            return bytes;
        }

        /// <summary>
        /// Returns the argument unchanged, so callers can null-check and reassign in one statement.
        /// </summary>
        private static ICredential ValidateCredential(ICredential credential) => credential ?? throw new ArgumentNullException(nameof(credential));
    }
}
