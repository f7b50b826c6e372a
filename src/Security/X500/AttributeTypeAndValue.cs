/*
 * Holds one attribute of a distinguished name as an OID and a string value, read from or written
 * to a BER SEQUENCE of the two.
 */
using Serialization.BER;
using System;
using System.Text;

namespace Security.X500
{
    public class AttributeTypeAndValue
    {
        public ObjectIdentifier Type { get; set; }
        public string Value { get; set; }
        public string Name { get { return AttributeNameRFC2253.GetName(Type); } }

        /// <summary>
        /// Expects the OID at child 0 and the value at child 1; the value bytes are decoded as
        /// UTF-8 whatever string tag they carried.
        /// </summary>
        public AttributeTypeAndValue(BERNode node)
        {
            Type = new ObjectIdentifier(node.Nodes[0].Value);
            Value = Encoding.UTF8.GetString(node.Nodes[1].Value);
        }

        public AttributeTypeAndValue(ObjectIdentifier oid, string value)
        {
            // Null or empty values are refused with ArgumentException; the OID is not checked.
            if (string.IsNullOrEmpty(value)) throw new ArgumentException();

            Type = oid;
            Value = value;
        }

        public AttributeTypeAndValue(string soid, string value) : this(ObjectIdentifier.Parse(soid), value)
        {
        }

        public BERNode ToNode()
        {
            var node = new BERNode(UniversalTags.SEQUENCE);
            node.Nodes.Add(new BERNode(Type));
            // Always writes a UTF8String, so a value read from another string type is re-tagged on
            // output.
            node.Nodes.Add(new BERNode(UniversalTags.UTF8String, Encoding.UTF8.GetBytes(Value)));
            return node;
        }
    }
}
