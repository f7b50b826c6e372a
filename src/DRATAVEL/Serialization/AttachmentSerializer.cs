/*
 * Builds the byte form of an attachment to be signed and derives an attachment key from it. The
 * Default method uses a compact binary layout; any other method uses a DER SEQUENCE that includes
 * the method number, and only P4689 is accepted. Both layouts require 32-byte anchor and content
 * keys and non-blank strings, which are trimmed and lowercased. The attachment key always comes
 * from the binary layout, so it does not depend on the signature method, signer or time.
 */
using System.IO;
using Common;
using DRATAVEL.Data;
using DRATAVEL.Exceptions;
using Serialization.BER;

namespace DRATAVEL.Serialization 
{
    /* =============================================================== */
    public class AttachmentSerializer
    /* =============================================================== */
    {
        /* 0. Serialization
        -------------------------------------------------------------- */
        // serialize attachement to be signed
        public byte[] SerializeAttachmentToBeSigned (AttachmentToBeSigned atbs, SignatureMethod method = SignatureMethod.Default, System.DateTime signaturetime = default, string signerkeyid = null)
        {
            // Default means the plain binary layout; the time and key id are ignored in that case.
            if (method == SignatureMethod.Default)
                return SerializeAttachmentTbsDefault (atbs);

            return SerializeAttachmentTbsDer (atbs, method, signaturetime, signerkeyid);
        }

        // compute attachment key
        public byte[] ComputeAttachmentKey (AttachmentToBeSigned atbs)
        {
            // The key is ToSHA256 of the default layout. Since strings are trimmed and lowercased
            // first, " Text/Plain " and "text/plain" give the same key.
            return SerializeAttachmentTbsDefault (atbs).ToSHA256 ();
        }

        // compute attachment key
        public byte[] ComputeAttachmentKey (byte[] anchorkey, AttachParameters p)
            => ComputeAttachmentKey (new AttachmentToBeSigned (anchorkey, p));

        // shortcut
        public static byte[] ComputeAttachmentKey (byte[] anchorkey, byte[] contentkey, string contenttype, string index)
        {
            // Builds the to-be-signed value directly from its parts. The serializer holds no
            // state, so a new instance is enough for this static call.
            AttachmentToBeSigned atbs = new AttachmentToBeSigned {
                AnchorKey = anchorkey,
                ContentKey = contentkey,
                ContentType = contenttype,
                Index = index,
            };

            return new AttachmentSerializer ().ComputeAttachmentKey (atbs);
        }

        // serialize attachement to be signed
        private byte[] SerializeAttachmentTbsDer (AttachmentToBeSigned atbs, SignatureMethod method, System.DateTime signaturetime, string keyid)
        {
            var nodes = new System.Collections.Generic.List<BERNode> ();

            // The method number is the first element, so the same attachment signed under
            // different methods produces different bytes.
            nodes.Add (BERNode.CreateSignedInteger ((int)method));
            // Both keys must be exactly 32 bytes; a null key or a key of another length throws
            // before any encoding happens.
            nodes.Add (BERNode.CreateOctetString (ValidateKey (atbs.AnchorKey)));
            nodes.Add (BERNode.CreateOctetString (ValidateKey (atbs.ContentKey)));
            nodes.Add (BERNode.CreateUTF8String (ValidateString (atbs.ContentType, "ContentType")));
            nodes.Add (BERNode.CreateUTF8String (ValidateString (atbs.Index, "Index")));

            // Every method other than P4689 throws here, because Default never reaches this
            // method.
            switch (method)
            {
                case SignatureMethod.P4689:
                    // P4689 appends the signer key id converted by Base32Encoding.GetBytes,
                    // followed by the signature time as GeneralizedTime.
                    nodes.Add (BERNode.CreateOctetString (Base32Encoding.GetBytes (keyid)));
                    nodes.Add (BERNode.CreateGeneralizedTime (signaturetime));
                    break;
                default:
                    throw new System.NotSupportedException ("E4689-02: CUBE attachment signature method " + method.ToString () + " was not suppored.");
            }

            // Element order is fixed: method, anchor key, content key, content type, index, key
            // id, time.
            BERNode sequence = BERNode.CreateSequence (nodes.ToArray ());
            return sequence.GetOuterBytes ();
        }

        // serialize attachement to be signed
        private byte[] SerializeAttachmentTbsDefault (AttachmentToBeSigned atbs)
        {
            // Layout: a version byte 1, 32 bytes of anchor key, 32 bytes of content key, then the
            // two strings.
            using (MemoryStream ms = new MemoryStream ())
            {
                using (BinaryWriter writer = new BinaryWriter (ms))
                {
                    // tbs is simply combination of its elements
                    writer.Write ((byte)1);
                    writer.Write (ValidateKey (atbs.AnchorKey));
                    writer.Write (ValidateKey (atbs.ContentKey));
                    // BinaryWriter.Write(string) writes a 7-bit encoded length prefix and then
                    // UTF-8 bytes, so "text/plain" takes 1 + 10 bytes.
                    writer.Write (ValidateString (atbs.ContentType, "ContentType"));
                    writer.Write (ValidateString (atbs.Index, "Index"));
                    // The bytes are copied out of the stream before the writer and stream are
                    // disposed.
                    return ms.ToArray ();
                }
            }
        }

        // validate key value
        private byte[] ValidateKey (byte[] key)
        {
            // A missing key is reported as a required element, while a key of the wrong size is
            // reported as malformed.
            if (key == null)
                throw new DataElementRequiredException ("E4288-08: element key required.");

            // Needs exactly 32 bytes (256 bits); for example, a 20-byte key is rejected.
            if (32 != key.Length)
                throw new DataElementMalformedException ("E4288-07: element key 256-bit value required.");

            return key;
        }

        // validate string value
        private string ValidateString (string argument, string elementname)
        {
            // Null, empty or whitespace-only values are rejected, and the element name goes into
            // the message.
            if (string.IsNullOrWhiteSpace (argument))
                throw new DataElementRequiredException ("E4288-06: CUBE data element " + elementname.Quote () + " required.");

            // Normalizing here keeps the key and the signed bytes independent of case and
            // surrounding spaces.
            string result = argument.Trim ().ToLowerInvariant ();
            return result;
        }
    }
}
