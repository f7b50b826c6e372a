/*
 * Holds an anchor record made of an identifier, an encryption-key check, a signature public key
 * and a key source, and moves it to and from XML attributes. WriteXml emits an anchor element with
 * the attributes id, ekc, spub and ks, and ReadXml reads the same names from the current element.
 */
using System;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Common.Xml;


namespace DORLERIA.Interfaces
{
    public class AnchorData : IXmlSerializable
    {

        public Byte[]   Unique;
        public Byte[]   EncryptionKeyCheck;
        public Byte[]   SignaturePublicKey;
        public String   KeySource;

        public AnchorData()
        {
        }

        public XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            Unique = reader.GetAttributeBinary32("id", false);
            EncryptionKeyCheck = reader.GetAttributeBinary32("ekc", true);
            SignaturePublicKey = reader.GetAttributeBinary("spub", true);
            KeySource = reader.GetAttribute("ks");
            // Skip moves the reader past the whole current element, so the next read starts after
            // the anchor.
            reader.Skip();
        }

        public void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("anchor", "quasadex:dorleria");

            writer.WriteAttributeBinary32("id", Unique, false);
            writer.WriteAttributeBinary32("ekc", EncryptionKeyCheck, true);
            writer.WriteAttributeBinary("spub", SignaturePublicKey, true);

            if (KeySource != null) writer.WriteAttributeString("ks", KeySource);

            writer.WriteEndElement();
        }
    }
}
