using System;
using System.Collections.Generic;
using System.IO;

namespace Serialization.BER
{
    /// <summary>
    /// Builds BER elements in document order: WriteStart*/WriteEndElement open and close
    /// constructed elements, the other Write methods add primitive elements. Each completed
    /// top-level element becomes DocumentNode and, with a stream, is written to it in DER.
    /// </summary>
    public class BERWriter
    {
        private readonly Stream _stream;
        private readonly Stack<BERNode> _open = new Stack<BERNode>();

        public BERWriter()
        {
        }

        public BERWriter(Stream stream)
        {
            _stream = stream ?? throw new ArgumentNullException(nameof(stream));
        }

        /// <summary>
        /// The last top-level element completed.
        /// </summary>
        public BERNode DocumentNode { get; private set; }

        public void WriteStartSequence()
        {
            WriteStartElement(UniversalTags.SEQUENCE);
        }

        public void WriteStartElement(Tag tag)
        {
            if (!tag.IsConstructed)
            {
                throw new ArgumentException($"E2041-70: tag {tag} of a started element must be constructed.");
            }
            var node = new BERNode(tag);
            if (_open.Count > 0)
            {
                _open.Peek().Nodes.Add(node);
            }
            _open.Push(node);
        }

        public void WriteEndElement()
        {
            if (_open.Count == 0)
            {
                throw new InvalidOperationException("E2041-71: no BER element is open.");
            }
            var node = _open.Pop();
            if (_open.Count == 0)
            {
                Complete(node);
            }
        }

        /// <summary>
        /// Adds a whole element (primitive or constructed).
        /// </summary>
        public void WriteNode(BERNode node)
        {
            if (node == null)
            {
                throw new ArgumentNullException(nameof(node));
            }
            if (_open.Count > 0)
            {
                _open.Peek().Nodes.Add(node);
            }
            else
            {
                Complete(node);
            }
        }

        public void WriteInteger(long value, Tag tag = null)
        {
            WriteNode(BERNode.CreateSignedInteger(value, tag));
        }

        public void WriteInt64(long value)
        {
            WriteInteger(value);
        }

        public void WriteOctetString(byte[] value, Tag tag = null)
        {
            WriteNode(BERNode.CreateOctetString(value, tag));
        }

        public void WriteUTF8String(string value, Tag tag = null)
        {
            WriteNode(BERNode.CreateUTF8String(value, tag));
        }

        public void WriteNull()
        {
            WriteNode(new BERNode(UniversalTags.NULL, new byte[0]));
        }

        private void Complete(BERNode node)
        {
            DocumentNode = node;
            if (_stream != null)
            {
                node.WriteTo(_stream);
            }
        }
    }
}
