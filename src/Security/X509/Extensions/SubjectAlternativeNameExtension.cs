/*
 * Encodes a list of GeneralNames as the subject alternative name SEQUENCE, in list order. Setting
 * RawData only stores Node and leaves Names unchanged.
 */
using Security.X500;
using System.Collections.Generic;
using System.Linq;
using Serialization.BER;

namespace Security.X509.Extensions
{
    class SubjectAlternativeNameExtension : EncodedExtension
    {
        public override ObjectIdentifier ID => ObjectIdentifiers.SubjectAlternativeNameExtension;
        public readonly List<GeneralName> Names = new List<GeneralName>();

        protected override void WriteNode()
        {
            Node = BERNode.CreateSequence();
            Node.Nodes.AddRange(Names.Select(e => e.ToNode()));
        }
    }
}
