/*
 * Tells a DER-encoded single X.509 certificate from PKCS#7 signed data by parsing the outer BER
 * SEQUENCE and reading the tag of its first element. A nested SEQUENCE means a certificate, whose
 * first field is itself a SEQUENCE, while an object identifier means a PKCS#7 ContentInfo.
 * GetCollection uses that result to load either the single certificate or every certificate in the
 * bundle.
 */
namespace DORLERIA.Security
{
    using System;
    using global::Serialization.BER;
    using System.Security.Cryptography.X509Certificates;
    using DORLERIA.Security.Data;
    public static class PfxCertificateLoader
    {
        /// <summary>
        /// A failed check throws ApplicationException with the given message or a generic loader
        /// message.
        /// </summary>
        private static void Check(bool condition, string? message = null)
        {
            if (!condition)
            {
                throw new ApplicationException(message ?? "E5014-03: certificate loader check.");
            }
        }
        public static CertificateContentFormat GetFormat(byte[] content)
        {
            var node = BERNode.Parse(content);
            // The outer SEQUENCE must contain at least one element before its first element is
            // read.
            Check(node.Tag == UniversalTags.SEQUENCE);
            Check(0 < node.Nodes.Count);
            node = node.Nodes[0];
            if (node.Tag == UniversalTags.SEQUENCE)
            {
                return CertificateContentFormat.X509;
            }
            else
            if (node.Tag == UniversalTags.OBJECT_IDENTIFIER)
            {
                var objid = node.GetObjectIdentifier();
                // Only the PKCS#7 signed-data content type is accepted; any other content type
                // throws NotSupportedException.
                if (objid == ObjectIdentifier.Parse("1.2.840.113549.1.7.2"))
                {
                    return CertificateContentFormat.PKCS7;
                }
                else
                {
                    throw new NotSupportedException("E5013-23: certificate content type " + objid + " was not suported.");
                }
            }
            else
            {
                throw new NotSupportedException("E5013-24: certificate expected encoded X.509 or PKCS#7 content.");
            }
        }
        public static X509Certificate2Collection GetCollection(byte[] content)
        {
            var fm = GetFormat(content);
            switch (fm)
            {
                case CertificateContentFormat.X509:
                    // A single certificate is wrapped in a one-element collection, so both formats
                    // return the same type.
                    var cert = new X509Certificate2(content);
                    return new X509Certificate2Collection(cert);
                case CertificateContentFormat.PKCS7:
                    var coll = new X509Certificate2Collection();
                    coll.Import(content);
                    return coll;
                default:
                    throw new NotSupportedException("E5014-04: certificate format " + fm.ToString() + " was not supported.");
            }
        }
    }
}
