/*
 * Signs an ICanBeSigned object and returns the full signed structure: a SEQUENCE of the content
 * node, the algorithm identifier and the signature as a BIT STRING.
 */
using Common;
using Security.Converters;
using Security.Interfaces.Certificates;
using Serialization.BER;
using System.Security.Cryptography;

namespace Security.X509
{
    public static class X509Signature
    {
        public static BERNode Sign(this ICanBeSigned cbs, AsymmetricAlgorithm signerkey)
        {
            var content = cbs.Content;
            // Content must be one complete BER element, since it is parsed back into a node to be
            // embedded in the result.
            var contentnode = BERNode.Parse(content);

            var sigformatter = new AlgorithmConverter().ConvertToSignatureFormatter(cbs.SignatureAlgorithm);
            string hashalgname = new AlgorithmConverter().ConvertToHashAlgorithmName(cbs.SignatureAlgorithm);

            sigformatter.SetKey(signerkey);

            HashAlgorithm hashalg;

            // Only SHA-256 is supported; any other hash name from the converter throws
            // NotSupportedException.
            switch (hashalgname)
            {
                case "SHA256":
                    hashalg = SHA256.Create();
                    break;

                default:
                    throw new System.NotSupportedException($"E4578-08: hash algorithm {hashalgname.Quote()} was not supported.");
            }

            // The hash is taken over the raw Content bytes, not over a re-encoding of contentnode,
            // so exactly the given bytes are signed.
            var hash = hashalg.ComputeHash(content);

            // The formatter must know the hash name before CreateSignature builds the signature
            // over the digest.
            sigformatter.SetHashAlgorithm(hashalgname);

            var signature = sigformatter.CreateSignature(hash);

            BERNode algorithmnode = new AlgorithmConverter().ConvertToAlgorithmIdentifier(cbs.SignatureAlgorithm);
            BERNode signaturenode = BERNode.CreateBitString(signature);

            return BERNode.CreateSequence(contentnode, algorithmnode, signaturenode);
        }
    }
}
