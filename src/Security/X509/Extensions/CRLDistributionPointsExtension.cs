/*
 * Keeps the extension's distribution points as a list, filling it from the children of a BER
 * SEQUENCE on read and writing it back as a SEQUENCE of each point's node.
 */
using System.Collections.Generic;
using System.Linq;
using Security.X500;
using Serialization.BER;

namespace Security.X509.Extensions
{
    public class CRLDistributionPointsExtension : EncodedExtension
    {
        public override ObjectIdentifier ID
        {
            get { return ObjectIdentifiers.CRLDistributionPointsExtension; }
        }

        public IList<DistributionPoint> Points
        {
            get { return _points; }
        }

        private List<DistributionPoint> _points = new List<DistributionPoint>();

        public CRLDistributionPointsExtension()
        {
        }

        protected override void ReadNode()
        {
            Node.ValidateTag(UniversalTags.SEQUENCE);
            // Replaces the whole list, so points added before reading are dropped; each child
            // becomes one point, in order.
            _points = new List<DistributionPoint>(Node.Nodes.Select(n => new DistributionPoint(n)));
        }

        protected override void WriteNode()
        {
            // Points keep their list order in the written SEQUENCE.
            Node = BERNode.CreateSequence(_points.Select(p => p.ToNode()).ToArray());
        }
    }
}
