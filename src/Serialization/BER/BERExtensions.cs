/*
 * Extension helpers for BER: pretty-printing a node or raw encoded bytes, checking a node's tag,
 * and reading a whole stream into a byte array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace Serialization.BER
{
    public static class BERExtensions
    {
        public static string ToPrettyString(this BERNode node)
        {
            return Utility.BerPrettyPrint(node);
        }

        public static string ToPrettyString(this byte[] data)
        {
            // A null array prints as "(null)"; any other array is parsed into a node before
            // printing.
            return data != null ? Utility.BerPrettyPrint(BERNode.Parse(data)) : "(null)";
        }

        public static void ValidateTag(this BERNode node, Tag tag)
        {
            // Both tags are cast to GenericTag before the comparison.
            if ((GenericTag)node.Tag != (GenericTag)tag)
            {
                var msg = string.Format("BER validation error, expected {0} found {1}.", tag, node.Tag);
                throw new BERException(msg);
            }
        }

        //
        // Stream
        //

        public static byte[] ReadAllBytes(this Stream stream)
        {
            // A seekable stream is read from position 0 to its full Length, whatever its current
            // position.
            if (stream.CanSeek)
            {
                var buffer = new byte[stream.Length];

                if (stream.CanSeek)
                    stream.Position = 0;

                stream.Read(buffer, 0, buffer.Length);

                return buffer;
            }
            else
            {
                // A stream that cannot seek is copied from its current position to its end.
                var dest = new MemoryStream();
                stream.CopyTo(dest);

                return dest.ToArray();
            }
        }
    }
}
