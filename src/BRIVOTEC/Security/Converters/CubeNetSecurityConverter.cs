using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace BRIVOTEC.Security.Converters
{
    using Serialization.BER;
    using Common;

    /// <summary>
    /// This is the class thet encodes and decodes the Subject Public Key Information according to RFC 5280.
    /// </summary>
    public static class CubeNetSecurityConverter
    {
        /// <summary>
        /// The RSA encryption object identifier.
        /// </summary>
        public static readonly ObjectIdentifier id_RSA = ObjectIdentifier.Parse("1 2 840 113549 1 1 1");
        #region CertificateParser
        /// <summary>
        /// This function extracts information pertaining to the SubjectPublicKeyInfo from the certificate.
        /// </summary>
        /// <param name="certificate">the X.509 certificate object.</param>
        /// <returns>the DER encoding of the SubjectPublicKeyInfo.</returns>
        public static byte[] GetSubjectPublicKeyInfo(X509Certificate2 certificate)
        {
            // The whole certificate parses as an outer SEQUENCE whose first child is the
            // TBSCertificate, where the key block sits.
            var data = BERNode.Parse(certificate.GetRawCertData());
            var sequence = data.Nodes[0];
            // Index 6 holds only when the explicit version field is present (version, serial,
            // signature, issuer, validity, subject, key info), as in v3 certificates; without it
            // this picks a different field.
            var spki = sequence.Nodes[6];
            var binary = spki.GetOuterBytes();
            return binary;
        }
        #endregion
        #region RSA
        /// <summary>
        /// This performs the encoding of the RSA parameters modulus and exponent.
        /// </summary>
        /// <param name="argument">the RSA parameters object.</param>
        /// <returns>the DER encoding of the public key information.</returns>
        public static byte[] EncodeRSAParametersPublicKey(RSAParameters argument)
        {
            // first we need to start this one off with the key parameters.
            var parameters = BERNode.CreateSequence(
                BERNode.CreateUnsignedInteger(argument.Modulus),
                BERNode.CreateUnsignedInteger(argument.Exponent)
            );
            // now the SPKI algorithm..
            var algorithm = BERNode.CreateSequence(
                BERNode.CreateObjectIdentifier(id_RSA),
                new BERNode(UniversalTags.NULL)
                );
            // The BIT STRING holds the full DER bytes of the modulus and exponent SEQUENCE, tag
            // and length included, not just its contents.
            var key = BERNode.CreateBitString(parameters.GetOuterBytes());
            // The key block is the algorithm SEQUENCE followed by the key BIT STRING, in that
            // order.
            var foreach_spki = BERNode.CreateSequence(algorithm, key);
            return foreach_spki.GetOuterBytes();
        }
        /// <summary>
        /// This performs the decoding of the public key information into the RSA parameters object.
        /// </summary>
        /// <param name="argument">The public key information encoded parameters.</param>
        /// <returns>the decoded RSA parameters.</returns>
        public static RSAParameters DecodeRSAParametersPublicKey(byte[] argument)
        {
            // the parameters for the decode operation.
            var result = new RSAParameters();
            // The argument's top node holds the algorithm SEQUENCE and the key BIT STRING; the
            // BIT STRING wraps a SEQUENCE with the modulus first and the exponent second.
            var spki = BERNode.Parse(argument);
            var node = BERNode.Parse(spki.Nodes[1].GetBitString());
            result.Modulus = node.Nodes[0].GetUnsignedInteger();
            result.Exponent = node.Nodes[1].GetUnsignedInteger();
            return result;
        }
        #endregion
        #region HelperMethods
        /// <summary>
        /// This function retrieves the private key object from the certificate.
        /// </summary>
        /// <param name="cert">the certificate object instance.</param>
        /// <returns>the asymmetric algorithm that supports the private key.</returns>
        /// <exception cref="System.ArgumentNullException">cert</exception>
        public static AsymmetricAlgorithm GetPrivateKey(X509Certificate2 cert)
        {
            // The null check comes first so HasPrivateKey is never read on a null certificate.
            if (cert == null) throw new ArgumentNullException("cert");
            if (!cert.HasPrivateKey) throw new ApplicationException("E5121-12: private key unavailable.");

            // RSA is tried before DSA; any other key type, such as an elliptic curve key, falls
            // through to the exception.
            var rsa = cert.GetRSAPrivateKey();
            if (rsa != null) return rsa;
            var dsa = cert.GetDSAPrivateKey();
            if (dsa != null) return dsa;
            throw new NotSupportedException("E5121-08: algorithm " + cert.GetKeyAlgorithm() + " was not supported.");
        }

        /// <summary>
        /// This function extacts the key identifier from the .NET X.509 certificate class.
        /// </summary>
        /// <param name="cert">the X.509 certificate class.</param>
        /// <returns>the SHA-1 hash of the SubjectPublicKeyInfo.</returns>
        public static byte[] GetKeyIdentifier(X509Certificate2 cert)
        {
            // Performs the retrieval of the key identifier.
            var scr = BERNode.Parse(cert.RawData);
            // Same position as in GetSubjectPublicKeyInfo, so both methods see the same key block.
            var foreach_spki = scr.Nodes[0].Nodes[6];
            var outer_bytes = foreach_spki.GetOuterBytes();
            // The hash covers the whole key block, algorithm identifier included, giving a 20-byte
            // identifier.
            var result = outer_bytes.ToSHA1();
            return result;
        }
        #endregion
    }
}
