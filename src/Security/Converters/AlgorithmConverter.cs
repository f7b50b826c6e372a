using System.Security.Cryptography;

using Security.Exceptions;
using Security.Methods.Asymmetric;
using Security.Methods.Signature;
using Security.X500;
using Serialization.BER;

namespace Security.Converters
{
    /// <summary>
    /// Converts the signature and key methods to their X.509 algorithm identifiers and to the framework's
    /// signature formatters and hash names.
    /// </summary>
    public class AlgorithmConverter
    {
        /// <exception cref="SecurityUnsupportedException">the method has no identifier here.</exception>
        public static ObjectIdentifier GetAlgorithmIdentifier(object algorithm)
        {
            switch (algorithm)
            {
                case RSASHA256SignatureMethod _: return ObjectIdentifiers.SHA256RSA;
                case RSASHA1SignatureMethod _: return ObjectIdentifiers.SHA1RSA;
                case ECDSASignatureMethod _: return ObjectIdentifiers.SHA256ECDSA;
                case RSAMethod _: return ObjectIdentifiers.RSA;
                case EllipticCurveMethod _: return ObjectIdentifiers.EC;
                case ECDSAMethod _: return ObjectIdentifiers.EC;
                default: throw Unsupported(algorithm);
            }
        }

        /// <summary>
        /// The AlgorithmIdentifier SEQUENCE; RSA methods carry NULL parameters (RFC 3279), the others none.
        /// </summary>
        public BERNode ConvertToAlgorithmIdentifier(object algorithm)
        {
            var node = BERNode.CreateSequence(BERNode.CreateObjectIdentifier(GetAlgorithmIdentifier(algorithm)));
            if ((algorithm is RSASignatureMethod) || (algorithm is RSAMethod))
            {
                node.Nodes.Add(new BERNode(UniversalTags.NULL));
            }
            return node;
        }

        /// <exception cref="SecurityUnsupportedException">no formatter for the method.</exception>
        public AsymmetricSignatureFormatter ConvertToSignatureFormatter(object algorithm)
        {
            switch (algorithm)
            {
                case RSASignatureMethod _: return new RSAPKCS1SignatureFormatter();
                default: throw Unsupported(algorithm);
            }
        }

        /// <exception cref="SecurityUnsupportedException">no hash for the method.</exception>
        public string ConvertToHashAlgorithmName(object algorithm)
        {
            switch (algorithm)
            {
                case RSASHA1SignatureMethod _: return "SHA1";
                case RSASHA256SignatureMethod _: return "SHA256";
                case ECDSASignatureMethod _: return "SHA256";
                default: throw Unsupported(algorithm);
            }
        }

        private static SecurityUnsupportedException Unsupported(object algorithm) =>
            new SecurityUnsupportedException($"E2398-20: algorithm [{algorithm?.GetType().Name}] is not supported.");
    }
}
