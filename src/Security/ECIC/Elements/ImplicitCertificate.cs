using System.Collections.Generic;
using System.Linq;

using Security.Exceptions;
using Serialization.BER;

namespace Security.ECIC.Elements
{
    /// <summary>
    /// One entry of an ECIC certificate chain: the name it certifies, its public reconstruction value
    /// (gamma; for the first entry of a chain the public key itself) and its constraints.
    /// </summary>
    /// <remarks>
    /// Entry ::= SEQUENCE { upn UTF8String, gamma OCTET STRING, constraints [0] SEQUENCE OF Constraint OPTIONAL }
    /// </remarks>
    public class ImplicitCertificate
    {
        private static readonly Tag ConstraintsTag = new Tag(TagClass.CONTEXT, true, 0);

        public string UPN { get; set; }

        public byte[] Gamma { get; set; }

        public List<object> Constraints { get; } = new List<object>();

        public override string ToString() => GetType().Name + "(" + UPN + ")";

        /// <summary>
        /// The encoded entry, which is what the issuer certifies.
        /// </summary>
        public byte[] GetToBeSigned() => ToNode().GetOuterBytes();

        internal BERNode ToNode()
        {
            var node = BERNode.CreateSequence(BERNode.CreateUTF8String(UPN ?? ""), BERNode.CreateOctetString(Gamma ?? new byte[0]));
            if (Constraints.Count > 0)
            {
                var constraints = new BERNode(ConstraintsTag);
                constraints.Nodes.AddRange(Constraints.Select(ConstraintToNode));
                node.Nodes.Add(constraints);
            }
            return node;
        }

        /// <exception cref="CertificateFormatException">the node is no chain entry.</exception>
        internal static ImplicitCertificate FromNode(BERNode node)
        {
            if ((node.Tag != UniversalTags.SEQUENCE) || (node.Nodes.Count < 2) || (node.Nodes.Count > 3) ||
                (node.Nodes[0].Tag != UniversalTags.UTF8String) || (node.Nodes[1].Tag != UniversalTags.OCTET_STRING))
            {
                throw new CertificateFormatException("E2392-10: ECIC chain entry malformed.");
            }
            var entry = new ImplicitCertificate
            {
                UPN = node.Nodes[0].GetUTF8String(),
                Gamma = node.Nodes[1].Value,
            };
            if (node.Nodes.Count == 3)
            {
                if (node.Nodes[2].Tag != ConstraintsTag)
                {
                    throw new CertificateFormatException("E2392-11: ECIC chain entry has an unknown element.");
                }
                foreach (var c in node.Nodes[2].Nodes)
                {
                    if (c.Tag != ClassConstraint.ClassTag)
                    {
                        throw new CertificateFormatException($"E2392-12: ECIC constraint [{c.Tag}] was not supported.");
                    }
                    entry.Constraints.Add(new ClassConstraint { ClassIdentifier = c.GetUTF8String() });
                }
            }
            return entry;
        }

        private static BERNode ConstraintToNode(object constraint)
        {
            switch (constraint)
            {
                case ClassConstraint cc: return cc.ToNode();
                default: throw new CertificateFormatException($"E2392-13: ECIC constraint [{constraint}] cannot be encoded.");
            }
        }
    }
}
