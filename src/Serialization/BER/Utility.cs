/*
 * Helpers for inspecting and handling BER data: a hex dump, a recursive indented pretty printer
 * for parsed BERNode trees, a length-first ordering of byte arrays, and capture of whatever a
 * writer callback emits into a byte array.
 */
using System.IO;
using System.Linq;
using System.Text;

namespace Serialization.BER
{
    public class Utility
    {
        /// <summary>
        /// Gives two uppercase hex digits per byte, for example {0x0A, 0xFF} becomes "0AFF". A null
        /// array gives an empty string.
        /// </summary>
        public static string BinaryToHex(byte [] bytes, int maxwidth = int.MaxValue, int indent = 0)
        {
            var sb = new StringBuilder();
            if (null != bytes)
            {
                for (int i = 0; i < bytes.Length; ++i)
                {
                    // The break falls every maxwidth*2 bytes, so with maxwidth 16 each line holds
                    // 32 bytes (64 characters). The cast to long keeps the default int.MaxValue
                    // from overflowing when doubled. Continuation lines start with indent spaces.
                    if (0 < i && 0 == i % ((long)maxwidth * 2))
                    {
                        sb.AppendLine();
                        sb.Append(new string(' ', indent));
                    }
                    sb.AppendFormat("{0:X2}", bytes[i]);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Indents one space per depth level. Constructed nodes print their ASN.1 name with the
        /// children in braces. Primitive nodes pad the name to column 40 and render the value
        /// according to the tag's data format.
        /// </summary>
        private static void BerPrint(int depth, StringBuilder sb, BERNode node)
        {
            string indent = new string(' ', depth);
            string hd = indent + node.Tag.GetASN1Name();
            if (node.Tag.IsConstructed)
            {
                sb.Append($"{hd} {{\n");
                foreach (var tlv in node.Nodes)
                {
                    BerPrint(depth + 1, sb, tlv);
                }
                sb.Append($"{indent}}}\n");
            }
            else
            {
                switch(node.Tag.GetDataFormat())
                {
                    case TagDataFormat.binary:
                    case TagDataFormat.integer:
                    default:
                        // Hex continuation lines are indented 40 spaces so they line up under the
                        // first line of the value.
                        sb.Append(hd.PadRight(40) + BinaryToHex(node.Value, 16, 40) + "\n");
                        break;
                    case TagDataFormat.text:
                    case TagDataFormat.date:
                        {
                            var text = node.GetUTF8String();
                            var oneline = text.Replace('\r', ' ').Replace('\n', ' ');
                            sb.Append(hd.PadRight(40) + text + "\n");
                        }
                        break;
                    case TagDataFormat.objectidentifier:
                        {
                            // Object identifiers are decoded from the node's raw content bytes
                            // before being printed.
                            var oid = new ObjectIdentifier(node.Value);
                            sb.Append(hd.PadRight(40) + oid.ToString() + "\n");
                        }
                        break;
                }
            }
        }

        public static string BerPrettyPrint(BERNode node)
        {
            StringBuilder sb = new StringBuilder();
            BerPrint(0, sb, node);
            return sb.ToString();
        }

        /// <summary>
        /// Length decides first, so {0xFF} orders before {0x00, 0x00}. Arrays of equal length
        /// compare byte by byte as unsigned values.
        /// </summary>
        public static int ByteArrayCompare(byte[] b1, byte[] b2)
        {
            if (b1.Length < b2.Length)
            {
                return -1;
            }
            else if (b1.Length > b2.Length)
            {
                return 1;
            }

            for (int i = 0; i < b1.Length; i++)
            {
                if (b1[i] < b2[i])
                {
                    return -1;
                }

                if (b1[i] > b2[i])
                {
                    return 1;
                }
            }
            return 0;
        }

        public delegate void WriteHandler(Stream s);

        /// <summary>
        /// Runs the handler against a fresh MemoryStream, then rewinds it and copies out everything
        /// the handler wrote.
        /// </summary>
        public static byte[] GetOuterBytes(WriteHandler handler)
        {
            byte[] result = null;
            using (var ms = new MemoryStream())
            {
                handler(ms);
                ms.Seek(0, SeekOrigin.Begin);
                result = new byte[ms.Length];
                ms.Read(result, 0, result.Length);
            }
            return result;
        }
    }
}
