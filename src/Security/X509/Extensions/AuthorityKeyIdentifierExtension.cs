/*
 * Reads the authority key identifier extension from its parsed SEQUENCE into three optional
 * properties. Each property stays null when its tagged element is absent.
 */
using Security.X500;
using Serialization.BER;
using System;

namespace Security.X509.Extensions
{
    public class AuthorityKeyIdentifierExtension : EncodedExtension
    {
        public override ObjectIdentifier ID => ObjectIdentifiers.AuthorityKeyIdentifierExtension;
        public byte[] KeyId { get; set; }
        public GeneralName AuthorityCertificateIssuer { get; set; }
        public byte[] AuthorityCertificateSerialNumber { get; set; }

        protected override void ReadNode()
        {
            foreach (var n in Node.Nodes)
            {
                // Only context-specific elements [0], [1] and [2] carry fields; elements of any
                // other class, and any other tag number, are skipped.
                if (n.Tag.Class != TagClass.CONTEXT) continue;

                switch (n.Tag.Number)
                {
                    case 0:
                        KeyId = n.Value;
                        break;

                    case 1:
                        // [1] wraps the issuer names, and only its first GeneralName is kept.
                        AuthorityCertificateIssuer = new GeneralName(n.Nodes[0]);
                        break;

                    case 2:
                        AuthorityCertificateSerialNumber = n.Value;
                        break;
                }
            }
        }

        protected override void WriteNode()
        {
            throw new NotImplementedException();
        }
    }
}
