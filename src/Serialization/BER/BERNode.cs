using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Serialization.BER
{
    /// <summary>
    /// One BER element: a tag with either content octets (primitive) or child elements
    /// (constructed). Parse reads BER (definite and indefinite lengths); GetOuterBytes writes DER
    /// (X.690 clause 10: definite, minimal lengths).
    /// </summary>
    public class BERNode
    {
        private byte[] _value;

        public BERNode(Tag tag)
        {
            Tag = tag ?? throw new ArgumentNullException(nameof(tag));
            Nodes = new List<BERNode>();
        }

        public BERNode(Tag tag, byte[] value) : this(tag)
        {
            _value = value;
        }

        /// <summary>
        /// An OBJECT IDENTIFIER element.
        /// </summary>
        public BERNode(ObjectIdentifier oid) : this(UniversalTags.OBJECT_IDENTIFIER, oid.GetBytes())
        {
        }

        public Tag Tag { get; set; }

        /// <summary>
        /// Child elements of a constructed element.
        /// </summary>
        public List<BERNode> Nodes { get; }

        /// <summary>
        /// Content octets. For a constructed element, the encoding of its children.
        /// </summary>
        public byte[] Value
        {
            get
            {
                if (Tag.IsConstructed)
                {
                    var ms = new MemoryStream();
                    foreach (var n in Nodes)
                    {
                        n.WriteTo(ms);
                    }
                    return ms.ToArray();
                }
                return _value ?? new byte[0];
            }
            set
            {
                _value = value;
            }
        }

        #region Parse

        /// <summary>
        /// Parses exactly one element; truncated input or bytes after the element are refused.
        /// </summary>
        public static BERNode Parse(byte[] data)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }
            int offset = 0;
            var node = Parse(data, ref offset, data.Length, 0);
            if (offset != data.Length)
            {
                throw new BERException($"E2041-30: {data.Length - offset} bytes follow the BER element.");
            }
            return node;
        }

        /// <summary>
        /// Parses the element at offset and moves offset behind it; limit is the end of the
        /// enclosing content.
        /// </summary>
        internal static BERNode Parse(byte[] data, ref int offset, int limit, int depth)
        {
            if (depth > 64)
            {
                throw new BERException("E2041-31: BER elements are nested too deeply.");
            }

            int start = offset;
            if (offset >= limit)
            {
                throw new BERException("E2041-32: BER input is truncated (tag expected at " + offset + ").");
            }

            // identifier octets
            int p = offset + 1;
            if (0x1f == (data[offset] & 0x1f))
            {
                do
                {
                    if (p >= limit)
                    {
                        throw new BERException("E2041-33: BER input is truncated inside a tag.");
                    }
                } while (0 != (data[p++] & 0x80));
            }
            var tag = Tag.Parse(TagMode.X690, data, offset, p - offset);

            // length octets
            if (p >= limit)
            {
                throw new BERException("E2041-34: BER input is truncated (length expected).");
            }
            int lb = data[p++];
            int length = -1;
            if (lb < 0x80)
            {
                length = lb;
            }
            else if (lb > 0x80)
            {
                int count = lb & 0x7f;
                if (count > 4)
                {
                    throw new BERException("E2041-35: BER length of " + count + " octets is not supported.");
                }
                long l = 0;
                for (int i = 0; i < count; ++i)
                {
                    if (p >= limit)
                    {
                        throw new BERException("E2041-36: BER input is truncated inside a length.");
                    }
                    l = (l << 8) | data[p++];
                }
                if (l > int.MaxValue)
                {
                    throw new BERException("E2041-37: BER length " + l + " is too large.");
                }
                length = (int)l;
            }
            else if (!tag.IsConstructed)
            {
                throw new BERException("E2041-38: indefinite length on a primitive BER element.");
            }

            var node = new BERNode(tag);
            if (length >= 0)
            {
                if (length > limit - p)
                {
                    throw new BERException($"E2041-39: BER input is truncated ({tag} needs {length} bytes, {limit - p} left).");
                }
                int end = p + length;
                if (tag.IsConstructed)
                {
                    while (p < end)
                    {
                        node.Nodes.Add(Parse(data, ref p, end, depth + 1));
                    }
                }
                else
                {
                    node._value = new byte[length];
                    Array.Copy(data, p, node._value, 0, length);
                    p = end;
                }
            }
            else
            {
                // indefinite length: elements up to the end-of-contents octets 00 00
                while (true)
                {
                    if (p + 1 >= limit)
                    {
                        throw new BERException("E2041-40: BER input is truncated (end-of-contents expected).");
                    }
                    if (data[p] == 0 && data[p + 1] == 0)
                    {
                        p += 2;
                        break;
                    }
                    node.Nodes.Add(Parse(data, ref p, limit, depth + 1));
                }
            }

            offset = p;
            return node;
        }

        #endregion

        #region Encode

        /// <summary>
        /// The DER encoding of this element: identifier, length and content octets.
        /// </summary>
        public byte[] GetOuterBytes()
        {
            var ms = new MemoryStream();
            WriteTo(ms);
            return ms.ToArray();
        }

        /// <summary>
        /// Writes the DER encoding of this element to a stream.
        /// </summary>
        public void WriteTo(Stream stream)
        {
            var content = Value;
            var tag = Tag.GetBytes();
            stream.Write(tag, 0, tag.Length);
            var length = EncodeLength(content.Length);
            stream.Write(length, 0, length.Length);
            stream.Write(content, 0, content.Length);
        }

        internal static byte[] EncodeLength(int length)
        {
            if (length < 0x80)
            {
                return new[] { (byte)length };
            }
            var octets = new List<byte>();
            for (int l = length; l > 0; l >>= 8)
            {
                octets.Insert(0, (byte)l);
            }
            octets.Insert(0, (byte)(0x80 | octets.Count));
            return octets.ToArray();
        }

        #endregion

        #region Factories

        public static BERNode CreateSequence(params BERNode[] nodes)
        {
            return CreateConstructed(UniversalTags.SEQUENCE, nodes);
        }

        /// <summary>
        /// A SET OF; the elements are put in DER order (ascending encodings, X.690 11.6).
        /// </summary>
        public static BERNode CreateSetOf(params BERNode[] nodes)
        {
            var sorted = (nodes ?? new BERNode[0])
                .Select(n => new { Node = n, Bytes = n.GetOuterBytes() })
                .OrderBy(e => e.Bytes, Comparer<byte[]>.Create(CompareEncodings))
                .Select(e => e.Node)
                .ToArray();
            return CreateConstructed(UniversalTags.SET_OF, sorted);
        }

        /// <summary>
        /// An explicitly tagged element: [CONTEXT number] constructed, holding the given nodes.
        /// </summary>
        public static BERNode CreateContextSpecific(int number, params BERNode[] nodes)
        {
            return CreateConstructed(new X690Tag(TagClass.CONTEXT, true, number), nodes);
        }

        /// <summary>
        /// A primitive [CONTEXT number] element with the given content octets.
        /// </summary>
        public static BERNode CreateContextSpecificValue(int number, byte[] value)
        {
            return new BERNode(new X690Tag(TagClass.CONTEXT, false, number), value ?? new byte[0]);
        }

        public static BERNode CreateOctetString(byte[] value, Tag tag = null)
        {
            return new BERNode(tag ?? UniversalTags.OCTET_STRING, value ?? new byte[0]);
        }

        public static BERNode CreateUTF8String(string value, Tag tag = null)
        {
            return new BERNode(tag ?? UniversalTags.UTF8String, Encoding.UTF8.GetBytes(value ?? string.Empty));
        }

        public static BERNode CreateIA5String(string value, Tag tag = null)
        {
            return new BERNode(tag ?? UniversalTags.IA5String, Encoding.ASCII.GetBytes(value ?? string.Empty));
        }

        /// <summary>
        /// A BIT STRING of whole octets (no unused bits).
        /// </summary>
        public static BERNode CreateBitString(byte[] value)
        {
            value = value ?? new byte[0];
            var content = new byte[value.Length + 1];
            Array.Copy(value, 0, content, 1, value.Length);
            return new BERNode(UniversalTags.BIT_STRING, content);
        }

        public static BERNode CreateBoolean(bool value)
        {
            return new BERNode(UniversalTags.BOOLEAN, new[] { value ? (byte)0xff : (byte)0x00 });
        }

        public static BERNode CreateSignedInteger(long value, Tag tag = null)
        {
            return new BERNode(tag ?? UniversalTags.INTEGER, EncodeSignedInteger(value));
        }

        /// <summary>
        /// An INTEGER from an unsigned big-endian magnitude (RSA modulus, serial number).
        /// </summary>
        public static BERNode CreateUnsignedInteger(byte[] magnitude)
        {
            return new BERNode(UniversalTags.INTEGER, EncodeUnsignedInteger(magnitude));
        }

        public static BERNode CreateUnsignedInteger(ulong value)
        {
            var bytes = BitConverter.GetBytes(value);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(bytes);
            }
            return CreateUnsignedInteger(bytes);
        }

        public static BERNode CreateObjectIdentifier(ObjectIdentifier oid)
        {
            return new BERNode(oid);
        }

        public static BERNode CreateObjectIdentifier(string oid)
        {
            return new BERNode(ObjectIdentifier.Parse(oid));
        }

        /// <summary>
        /// UTCTime "YYMMDDhhmmssZ" (seconds always present, DER 11.8).
        /// </summary>
        public static BERNode CreateUTCTime(DateTime value)
        {
            var utc = ToUtc(value);
            if (utc.Year < 1950 || utc.Year > 2049)
            {
                throw new ArgumentOutOfRangeException(nameof(value), "E2041-50: UTCTime covers the years 1950 to 2049, not " + utc.Year + ".");
            }
            var text = utc.ToString("yyMMddHHmmss", CultureInfo.InvariantCulture) + "Z";
            return new BERNode(UniversalTags.UTCTime, Encoding.ASCII.GetBytes(text));
        }

        /// <summary>
        /// GeneralizedTime "YYYYMMDDhhmmss[.f]Z", fraction without trailing zeros (DER 11.7).
        /// </summary>
        public static BERNode CreateGeneralizedTime(DateTime value)
        {
            var utc = ToUtc(value);
            var text = utc.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
            var ticks = utc.Ticks % TimeSpan.TicksPerSecond;
            if (ticks != 0)
            {
                text += "." + ticks.ToString("0000000", CultureInfo.InvariantCulture).TrimEnd('0');
            }
            return new BERNode(UniversalTags.GeneralizedTime, Encoding.ASCII.GetBytes(text + "Z"));
        }

        private static BERNode CreateConstructed(Tag tag, IEnumerable<BERNode> nodes)
        {
            var node = new BERNode(tag);
            if (nodes != null)
            {
                node.Nodes.AddRange(nodes);
            }
            return node;
        }

        #endregion

        #region Getters

        public string GetUTF8String()
        {
            return Encoding.UTF8.GetString(Value);
        }

        public bool GetBooleanValue()
        {
            var v = PrimitiveValue("BOOLEAN");
            if (v.Length != 1)
            {
                throw new BERException("E2041-51: BOOLEAN content must be one octet, found " + v.Length + ".");
            }
            return v[0] != 0;
        }

        public long GetInt64()
        {
            var v = PrimitiveValue("INTEGER");
            if (v.Length == 0)
            {
                throw new BERException("E2041-52: INTEGER content is empty.");
            }
            if (v.Length > 8)
            {
                throw new BERException("E2041-53: INTEGER of " + v.Length + " octets does not fit 64 bits.");
            }
            long result = (sbyte)v[0];
            for (int i = 1; i < v.Length; ++i)
            {
                result = (result << 8) | v[i];
            }
            return result;
        }

        public int GetInt32()
        {
            var value = GetInt64();
            if (value < int.MinValue || value > int.MaxValue)
            {
                throw new BERException("E2041-54: INTEGER " + value + " does not fit 32 bits.");
            }
            return (int)value;
        }

        /// <summary>
        /// The unsigned big-endian magnitude of a non-negative INTEGER, without the sign octet.
        /// </summary>
        public byte[] GetUnsignedInteger()
        {
            var v = PrimitiveValue("INTEGER");
            if (v.Length == 0)
            {
                throw new BERException("E2041-52: INTEGER content is empty.");
            }
            if (0 != (v[0] & 0x80))
            {
                throw new BERException("E2041-55: INTEGER is negative where an unsigned value is expected.");
            }
            int skip = 0;
            while (skip < v.Length - 1 && v[skip] == 0)
            {
                ++skip;
            }
            var result = new byte[v.Length - skip];
            Array.Copy(v, skip, result, 0, result.Length);
            return result;
        }

        /// <summary>
        /// The octets of a BIT STRING, without the unused-bits octet.
        /// </summary>
        public byte[] GetBitString()
        {
            var v = PrimitiveValue("BIT STRING");
            if (v.Length == 0)
            {
                throw new BERException("E2041-56: BIT STRING content is empty.");
            }
            var result = new byte[v.Length - 1];
            Array.Copy(v, 1, result, 0, result.Length);
            return result;
        }

        public ObjectIdentifier GetObjectIdentifier()
        {
            return new ObjectIdentifier(PrimitiveValue("OBJECT IDENTIFIER"));
        }

        /// <summary>
        /// Reads a UTCTime, or a GeneralizedTime, as UTC.
        /// </summary>
        public DateTime GetUTCTime()
        {
            return ParseTime();
        }

        /// <summary>
        /// Reads a GeneralizedTime, or a UTCTime, as UTC.
        /// </summary>
        public DateTime GetGeneralizedTime()
        {
            return ParseTime();
        }

        private DateTime ParseTime()
        {
            var text = Encoding.ASCII.GetString(PrimitiveValue("time")).Trim();
            int digits = 0;
            while (digits < text.Length && char.IsDigit(text[digits]))
            {
                ++digits;
            }
            // UTCTime has a two digit year: 50..99 are 19xx, 00..49 are 20xx (RFC 5280 4.1.2.5.1)
            bool utctime = Tag == UniversalTags.UTCTime || (Tag != UniversalTags.GeneralizedTime && (digits == 10 || digits == 12));
            if (utctime && digits >= 2)
            {
                text = (int.Parse(text.Substring(0, 2), CultureInfo.InvariantCulture) >= 50 ? "19" : "20") + text;
            }
            // "+hhmm" offsets become "+hh:mm" for the zzz pattern
            if (text.Length > 5 && (text[text.Length - 5] == '+' || text[text.Length - 5] == '-'))
            {
                text = text.Substring(0, text.Length - 2) + ":" + text.Substring(text.Length - 2);
            }
            var formats = new[]
            {
                "yyyyMMddHHmmss'Z'", "yyyyMMddHHmmss.FFFFFFF'Z'", "yyyyMMddHHmm'Z'",
                "yyyyMMddHHmmsszzz", "yyyyMMddHHmmss.FFFFFFFzzz", "yyyyMMddHHmmzzz",
                "yyyyMMddHHmmss", "yyyyMMddHHmmss.FFFFFFF",
            };
            if (!DateTime.TryParseExact(text, formats, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime result))
            {
                throw new BERException("E2041-57: time value " + text + " is malformed.");
            }
            return DateTime.SpecifyKind(result, DateTimeKind.Utc);
        }

        private byte[] PrimitiveValue(string what)
        {
            if (Tag.IsConstructed)
            {
                throw new BERException("E2041-58: expected a primitive " + what + " element, found constructed " + Tag + ".");
            }
            return _value ?? new byte[0];
        }

        #endregion

        #region Integer coding

        internal static byte[] EncodeSignedInteger(long value)
        {
            var bytes = new List<byte>();
            long v = value;
            do
            {
                bytes.Insert(0, (byte)v);
                v >>= 8;
            }
            // stop when the remaining octets are only sign extension of the top bit
            while (!((v == 0 && 0 == (bytes[0] & 0x80)) || (v == -1 && 0 != (bytes[0] & 0x80))));
            return bytes.ToArray();
        }

        internal static byte[] EncodeUnsignedInteger(byte[] magnitude)
        {
            magnitude = magnitude ?? new byte[0];
            int skip = 0;
            while (skip < magnitude.Length && magnitude[skip] == 0)
            {
                ++skip;
            }
            int length = magnitude.Length - skip;
            if (length == 0)
            {
                return new byte[] { 0 };
            }
            bool pad = 0 != (magnitude[skip] & 0x80);
            var result = new byte[length + (pad ? 1 : 0)];
            Array.Copy(magnitude, skip, result, pad ? 1 : 0, length);
            return result;
        }

        #endregion

        private static DateTime ToUtc(DateTime value)
        {
            return value.Kind == DateTimeKind.Local ? value.ToUniversalTime() : value;
        }

        internal static int CompareEncodings(byte[] a, byte[] b)
        {
            for (int i = 0; i < Math.Min(a.Length, b.Length); ++i)
            {
                if (a[i] != b[i])
                {
                    return a[i].CompareTo(b[i]);
                }
            }
            return a.Length.CompareTo(b.Length);
        }

        public override string ToString()
        {
            return Tag.IsConstructed ? Tag + " (" + Nodes.Count + " nodes)" : Tag + " (" + Value.Length + " bytes)";
        }
    }
}
