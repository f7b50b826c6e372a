/*
 * Keeps the extended key usage OIDs as a list and encodes them as a SEQUENCE of OBJECT
 * IDENTIFIERs.
 */
using Security.X500;
using Serialization.BER;
using System.Collections.Generic;
using System.Linq;

namespace Security.X509.Extensions
{
    public class ExtendedKeyUsageExtension : EncodedExtension
    {
        public override ObjectIdentifier ID => ObjectIdentifiers.ExtendedKeyUsageExtension;
        List<ObjectIdentifier> _oids;
        public IEnumerable<ObjectIdentifier> OIDs => _oids;

        public ExtendedKeyUsageExtension()
        {
            _oids = new List<ObjectIdentifier>();
        }

        public void Add(ObjectIdentifier oid)
        {
            // Add skips an OID that compares equal to one already present, so adding server
            // authentication twice leaves one entry.
            if (!_oids.Any(o => o.CompareTo(oid) == 0)) 
                _oids.Add(oid);
        }

        public void AddRange(IEnumerable<ObjectIdentifier> oids)
        {
            // AddRange appends without that check, so duplicates within the range, or against
            // earlier entries, are kept.
            _oids.AddRange(oids);
        }

        protected override void ReadNode()
        {
            Node.ValidateTag(UniversalTags.SEQUENCE);

            // Parsing replaces the whole list, discarding anything added before RawData was set.
            _oids = new List<ObjectIdentifier>(Node.Nodes.Select(n => n.GetObjectIdentifier()));
        }

        protected override void WriteNode()
        {
            Node = BERNode.CreateSequence();
            Node.Nodes.AddRange(_oids.Select(o => BERNode.CreateObjectIdentifier(o)));
        }
    }
}
