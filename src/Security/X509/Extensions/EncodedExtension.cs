/*
 * Base for extensions whose RawData is the BER encoding of Node. Setting RawData parses it and
 * calls ReadNode; reading RawData first calls WriteNode to rebuild Node from the properties.
 */
using Serialization.BER;

namespace Security.X509.Extensions
{
    public abstract class EncodedExtension : ExtensionBase
    {
        protected virtual void ReadNode() { }

        protected abstract void WriteNode();

        public BERNode Node { get; protected set; }

        public override byte[] RawData
        {
            get
            {
                WriteNode();
                return Node.GetOuterBytes();
            }

            set
            {
                Node = BERNode.Parse(value);
                ReadNode();
            }
        }
    }
}
