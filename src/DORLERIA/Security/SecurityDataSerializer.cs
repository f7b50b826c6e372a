/*
 * Converts a cryptogram to and from a BER SEQUENCE of a UTF8String algorithm name followed by an
 * OCTET STRING of key material.
 */
using DORLERIA.Security.Data;
using Common;
using Serialization.BER;

namespace DORLERIA.Security
{
    public class SecurityDataSerializer
    {
        public CryptogramContent DecodeCryptogram(byte[] content)
        {
            var node = BERNode.Parse(content);
            var cryptogram = new CryptogramContent();
            // Decoding reads the first two child nodes by position and does not check their tags.
            cryptogram.Algorithm = node.Nodes[0].GetUTF8String();
            cryptogram.KeyMaterial = node.Nodes[1].Value;
            return cryptogram;
        }

        public byte[] EncodeCryptogram(CryptogramContent cryptogram)
        {
            var raltype = BERNode.CreateUTF8String(cryptogram.Algorithm);
            var rmaterial = BERNode.CreateOctetString(cryptogram.KeyMaterial);
            var sequence = BERNode.CreateSequence(raltype, rmaterial);
            return sequence.GetOuterBytes();
        }
    }
}
