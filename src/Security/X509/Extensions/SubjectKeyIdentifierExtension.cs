/*
 * Holds the subject key identifier, whose extension value is one OCTET STRING of key id bytes.
 */
using Serialization.BER;

namespace Security.X509.Extensions
{
    public class SubjectKeyIdentifierExtension : EncodedExtension
    {
        public override ObjectIdentifier ID => Security.X500.ObjectIdentifiers.SubjectKeyIdentifierExtension;
        public byte[] KeyId { get; set; }

        protected override void ReadNode()
        {
            // Any other outer tag throws ArgumentException, so KeyId is set only from an OCTET
            // STRING.
            if (Node.Tag != UniversalTags.OCTET_STRING)
                throw new System.ArgumentException("expected OCTET STRING for subject key identifier.");

            KeyId = Node.Value;
        }

        protected override void WriteNode()
        {
            Node = global::Serialization.BER.BERNode.CreateOctetString(KeyId, null);
        }
    }
}
