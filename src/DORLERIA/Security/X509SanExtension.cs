/*
 * Builds a non-critical Subject Alternative Name extension, either from raw bytes or from strings
 * encoded as e-mail, host name or URI entries of one sequence.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using Common;
using Serialization.BER;

namespace DORLERIA.Security {
    internal class X509SanExtension : X509Extension {
        public X509SanExtension(Byte[] rawData) : base("2.5.29.17", rawData, false) {
        }

        public X509SanExtension(params String[] names) : base("2.5.29.17", Encode(names), false) {
        }

        private static Byte[] Encode(String[] names) {
            var sanbn = BERNode.CreateSequence();
            foreach(var name in names) {
                // The first matching kind wins, checked as e-mail, then host name, then absolute
                // URI, with tag 6 for the URI. A name matching none of them throws
                // NotSupportedException and aborts the whole encoding.
                if(NameValidation.ValidateEmailName(name)) {
                    sanbn.Nodes.Add(BERNode.CreateIA5String(name, UniversalTags.CS1P));
                    continue;
                }
                if(NameValidation.ValidateHostName(name)) {
                    sanbn.Nodes.Add(BERNode.CreateIA5String(name, UniversalTags.CS2P));
                    continue;
                }
                if(Uri.TryCreate(name, UriKind.Absolute, out Uri _)) {
                    sanbn.Nodes.Add(BERNode.CreateIA5String(name, new X690Tag(TagClass.CONTEXT, false, 6)));
                    continue;
                }
                throw new NotSupportedException();
            }
            Byte[] result = sanbn.GetOuterBytes();
            return result;
        }
    }
}
