/*
 * Formats read instructions, locator data and segment data as debug text, one line per segment
 * with hex ranges. Each line has a three-letter layout code: the first letter of Format, then "z"
 * when Compression is non-zero, then "p" when Protection is set. A read instruction without
 * content is printed as a NullSegment.
 */
using System.Collections.Generic;
using System.Text;
using Common;
using Common.Segmentation;
using DORLERIA.Streams.Data;
using DORLERIA.Streams.Segments;

namespace DORLERIA.Streams
{
    internal static class StreamSegmentExtensions
    {
        public static string ToDebugString(this IEnumerable<ReadInstruction<StreamSegment>> arguments)
        {
            var text = new StringBuilder();
            foreach (var arg in arguments)
            {
                // Substituting a NullSegment lets the property reads below run on instructions
                // that have no content.
                var segment = arg.Content ?? new NullSegment();
                // For example, an uncompressed, unprotected LocatorData segment gives "L  ", and a
                // compressed, protected Content segment gives "Czp".
                var layout = segment.Format.ToString().Substring(0, 1) + ((int)segment.Compression != 0 ? "z" : " ") + (segment?.Protection != null ? "p" : " ");
                text.Append($" ");
                text.AppendFormat(" {0:X6} {1:X6}", arg.FileOffset, arg.FileOffset + arg.Length);
                text.AppendFormat(" {0}", layout);
                // The first value adds the instruction's content offset to the segment's own; the
                // second is the segment's ContentLength, not an end position.
                text.AppendFormat(" ({0:X5} {1:X5})", arg.ContentOffset + segment.ContentOffset, segment.ContentLength);
                text.AppendFormat(" ({0:X5} {1:X5})", segment.StreamOffset, segment.StreamOffset + segment.StreamLength);
                text.AppendFormat(" {0}", segment);
                text.AppendLine();
            }
            return text.ToString();
        }

        public static string ToDebugString(this LocatorData ldata)
        {
            var text = new StringBuilder();
            // A null content key prints as nothing; the length is printed in decimal and again in
            // hex.
            text.AppendFormat("LocatorData: " + (ldata.ContentKey == null ? null : DigestFormatter.To20String(ldata.ContentKey)) + " " + ldata.ContentLength + " (0x" + ldata.ContentLength.ToString("X6") + ")");
            text.AppendLine();
            text.Append(ToDebugString(ldata.Segments));
            return text.ToString();
        }
        public static string ToDebugString(this IEnumerable<SegmentData> segments)
        {
            var text = new StringBuilder();
            foreach (var segment in segments)
            {
                var format = segment.Format.ToString().Substring(0, 1);
                var compression = (int) segment.Compression != 0 ? "z" : " ";
                var layout = format + compression + (segment?.Protection != null ? "p" : " ");
                // All ranges are printed as start..end; the stream key is shortened through
                // DigestFormatter.To20String.
                text.AppendFormat("  " + 
                                  segment.FileOffset.ToString("X6") + ".." + (segment.FileOffset+segment.FileLength).ToString("X6") + " " +
                                  layout + " " +
                                  segment.ContentOffset.ToString("X4") + ".." + (segment.ContentOffset+segment.ContentLength).ToString("X4") + " " +
                                  DigestFormatter.To20String(segment.StreamKey) + " "+
                                  segment.StreamOffset.ToString("X5") + ".." + (segment.StreamOffset+segment.StreamLength).ToString("X5"));
                text.AppendLine();
            }
            return text.ToString();
        }
    }
}
