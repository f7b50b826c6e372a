/*
 * Base for all certificate extensions, giving the ID, criticality and RawData that ToNode packs
 * into an Extension SEQUENCE.
 */
using Security.Interfaces.Certificates;
using Serialization.BER;

namespace Security.X509.Extensions
{
    public abstract class ExtensionBase : ICertificateExtension
    {
        public abstract ObjectIdentifier ID { get; }
        public abstract byte[] RawData { get; set; }
        public virtual bool Critical { get; set; }
        public virtual string DisplayName { get; set; }

        public BERNode ToNode()
        {
            var node = global::Serialization.BER.BERNode.CreateSequence();

            node.Nodes.Add(global::Serialization.BER.BERNode.CreateObjectIdentifier(ID));

            // The critical flag is written only when true, since X.509 defaults it to FALSE and
            // DER leaves a default out.
            if (Critical)
                node.Nodes.Add(BERNode.CreateBoolean(true));

            // RawData is read here, so for encoded extensions this call rebuilds their Node.
            node.Nodes.Add(global::Serialization.BER.BERNode.CreateOctetString(RawData, null));

            return node;
        }
    }
}
