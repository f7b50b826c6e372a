/*
 * Converts the basic constraints extension between its SEQUENCE form and two nullable properties,
 * where null means the element is absent.
 */
using Common;
using Serialization.BER;

namespace Security.X509.Extensions
{
    public class BasicConstraintsExtension : EncodedExtension
    {
        public override ObjectIdentifier ID => Security.X500.ObjectIdentifiers.BasicConstraintsExtension;
        public bool? IsCA { get; set; }
        public int? PathLength { get; set; }

        protected override void ReadNode()
        {
            foreach (BERNode n in Node.Nodes)
            {
                // Elements are matched by tag, not by position, so PathLength is still read when
                // the optional BOOLEAN before the INTEGER is missing.
                if (n.Tag == UniversalTags.BOOLEAN)
                    IsCA = n.GetBooleanValue();

                if (n.Tag == UniversalTags.INTEGER)
                    PathLength = n.GetInt32();
            }
        }

        protected override void WriteNode()
        {
            Node = BERNode.CreateSequence();

            // Only values that are set are written. For example, IsCA true with PathLength null
            // gives a SEQUENCE holding a single BOOLEAN.
            if (IsCA.HasValue)
                Node.Nodes.Add(BERNode.CreateBoolean(IsCA.Value));

            if (PathLength.HasValue)
                Node.Nodes.Add(BERNode.CreateUnsignedInteger((uint)PathLength.Value));
        }
    }
}
