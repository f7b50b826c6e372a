/*
 * Non-critical X.509 extension carrying two string lists, service names and repository locations,
 * encoded as a BER sequence with optional [1] and [2] entries. One constructor encodes the lists
 * into RawData; the other parses RawData back into them. TryParse wraps that parse, logging and
 * returning null on failure. The ICertificateExtension members expose the same encoding, plus a
 * wrapper node pairing the identifier with the encoded value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Security.Authentication.ExtendedProtection;
using System.Net.Sockets;
using Common;
using Security.Interfaces.Certificates;
using Serialization.BER;

namespace Security.P4661
{
    public class P4661CertificateExtension : X509Extension, ICertificateExtension
    {
        public const string OidText = "1.3.6.1.4.1.64584.4994.1";

        public string[] ServiceNames { get; }
        public string[] RepositoryLocations { get; }

        public P4661CertificateExtension(IEnumerable<string> servicenames, IEnumerable<string> repositorynames)
        {
            Oid = new Oid(OidText);
            Critical = false;

            // Null inputs become empty arrays, and EncodeToNode then leaves them out.
            ServiceNames = servicenames?.ToArray() ?? new string[0];
            RepositoryLocations = repositorynames?.ToArray() ?? new string[0];

            Encode();
        }

        public P4661CertificateExtension(byte[] rawdata)
        {
            // Parsing throws on malformed data; TryParse is the non-throwing entry point.
            RawData = rawdata;
            (ServiceNames, RepositoryLocations) = Decode();
        }

        public static P4661CertificateExtension TryParse(byte[] rawdata)
        {
            try { return new P4661CertificateExtension(rawdata); }
            catch (Exception ex)
            {
                Log.CreateWarning()
                    .WithHeader("E4995-04: certificate extension parsing error:")
                    .WithExceptionData(ex)
                    .WithStackTrace()
                    .Submit();
                return null;
            }
        }

        ObjectIdentifier ICertificateExtension.ID => ObjectIdentifier.Parse(OidText);

        string ICertificateExtension.DisplayName => "P4661 DORLERIA Service Parameters";

        /// <summary>
        /// Builds a sequence of the OID and an octet string holding the value, re-encoded from the
        /// current lists.
        /// </summary>
        BERNode ICertificateExtension.ToNode() => BERNode.CreateSequence(new[] { BERNode.CreateObjectIdentifier(ObjectIdentifier.Parse(OidText)), BERNode.CreateOctetString(EncodeToNode().GetOuterBytes(), null) });

        #region Encoding and Decoding

        void Encode()
        {
            RawData = EncodeToNode().GetOuterBytes();
        }

        BERNode EncodeToNode()
        {
            // Null or empty lists are omitted, so an extension with no names encodes as an empty
            // sequence.
            var nservicenames = IsListNullOrEmpty(ServiceNames) ? null : BERNode.CreateContextSpecific(1, EncodeStringList(ServiceNames));
            var nrepos = IsListNullOrEmpty(RepositoryLocations) ? null : BERNode.CreateContextSpecific(2, EncodeStringList(RepositoryLocations));

            // OfType drops the null entries for omitted lists.
            return BERNode.CreateSequence(new[] { nservicenames, nrepos }.OfType<BERNode>().ToArray());
        }

        bool IsListNullOrEmpty(string[] slist) => slist == null || slist.Length == 0;

        BERNode EncodeStringList(string[] slist) => BERNode.CreateSequence(slist.Select(e => BERNode.CreateUTF8String(e)).ToArray());

        (string[], string[]) Decode()
        {
            var serverlocations = (string[])null;
            var repositorylocations = (string[])null;

            var root = BERNode.Parse(RawData);

            // Only constructed context-specific children count, unknown tag numbers are skipped,
            // and a repeated tag overwrites the earlier list.
            foreach (var node in root.Nodes)
            {
                if (node.Tag.Class == TagClass.CONTEXT && node.Tag.IsConstructed)
                {
                    // Only the first child of each tagged node is read.
                    var container = node.Nodes.First();

                    switch (node.Tag.Number)
                    {
                        case 1: serverlocations = DecodeStringList(container); break;
                        case 2: repositorylocations = DecodeStringList(container); break;
                    }
                }
            }

            return (serverlocations ?? new string[0], repositorylocations ?? new string[0]);
        }

        /// <summary>
        /// Accepts a single UTF8String, giving a one-element array, or a sequence of them; any
        /// other tag gives null, which Decode turns into an empty array.
        /// </summary>
        string[] DecodeStringList(BERNode u)
        {
            if (u.Tag == UniversalTags.UTF8String) return new[] { u.GetUTF8String() };
            else if (u.Tag == UniversalTags.SEQUENCE) return u.Nodes.Select(e => e.GetUTF8String()).ToArray();
            else return null;
        }

        /// <summary>
        /// Passes through to X509Extension.RawData, so setting it changes the raw bytes but not the
        /// already parsed lists.
        /// </summary>
        byte[] ICertificateExtension.RawData { get => RawData; set => RawData = value; }

        #endregion
    }
}
