using System;
using System.Collections.Generic;
using System.Linq;

namespace Serialization.BER
{
    /// <summary>
    /// An ASN.1 OBJECT IDENTIFIER: a list of arcs, written as text "1.2.840.113549" (dots or
    /// blanks between the arcs) and encoded as X.690 8.19 content octets.
    /// </summary>
    public sealed class ObjectIdentifier : IComparable<ObjectIdentifier>, IEquatable<ObjectIdentifier>
    {
        private readonly long[] _arcs;

        /// <summary>
        /// Decodes the content octets of an OBJECT IDENTIFIER element.
        /// </summary>
        public ObjectIdentifier(byte[] encoded)
        {
            if (encoded == null || encoded.Length == 0)
            {
                throw new BERException("E2041-20: object identifier content is empty.");
            }

            var arcs = new List<long>();
            long value = 0;
            int bits = 0;
            for (int i = 0; i < encoded.Length; ++i)
            {
                var b = encoded[i];
                if (bits == 0 && b == 0x80)
                {
                    throw new BERException("E2041-21: object identifier sub-identifier is not minimally encoded.");
                }
                value = (value << 7) | (long)(b & 0x7f);
                bits += 7;
                if (bits > 63)
                {
                    throw new BERException("E2041-22: object identifier sub-identifier is too large.");
                }
                if (0 == (b & 0x80))
                {
                    if (arcs.Count == 0)
                    {
                        // The first sub-identifier joins the first two arcs (X.690 8.19.4).
                        long first = value < 40 ? 0 : value < 80 ? 1 : 2;
                        arcs.Add(first);
                        arcs.Add(value - first * 40);
                    }
                    else
                    {
                        arcs.Add(value);
                    }
                    value = 0;
                    bits = 0;
                }
            }
            if (bits != 0)
            {
                throw new BERException("E2041-23: object identifier content is truncated.");
            }
            _arcs = arcs.ToArray();
        }

        public ObjectIdentifier(params long[] arcs)
        {
            if (arcs == null || arcs.Length < 2)
            {
                throw new ArgumentException("E2041-24: an object identifier has at least two arcs.");
            }
            if (arcs[0] < 0 || arcs[0] > 2 || arcs.Any(a => a < 0) || (arcs[0] < 2 && arcs[1] >= 40))
            {
                throw new ArgumentException("E2041-25: object identifier arcs [" + string.Join(".", arcs) + "] are out of range.");
            }
            _arcs = (long[])arcs.Clone();
        }

        /// <summary>
        /// Parses the text form; arcs are separated by dots or blanks.
        /// </summary>
        public static ObjectIdentifier Parse(string text)
        {
            if (text == null)
            {
                throw new ArgumentNullException(nameof(text));
            }

            var parts = text.Trim().Split(new[] { '.', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            var arcs = new long[parts.Length];
            for (int i = 0; i < parts.Length; ++i)
            {
                if (!long.TryParse(parts[i], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out arcs[i]))
                {
                    throw new FormatException("E2041-26: object identifier [" + text + "] is malformed.");
                }
            }
            return new ObjectIdentifier(arcs);
        }

        /// <summary>
        /// The arcs, first to last.
        /// </summary>
        public long[] Arcs => (long[])_arcs.Clone();

        /// <summary>
        /// The dotted text form.
        /// </summary>
        public string Value => ToString();

        /// <summary>
        /// Encodes the content octets (X.690 8.19).
        /// </summary>
        public byte[] GetBytes()
        {
            var result = new List<byte>();
            AppendSubIdentifier(result, _arcs[0] * 40 + _arcs[1]);
            for (int i = 2; i < _arcs.Length; ++i)
            {
                AppendSubIdentifier(result, _arcs[i]);
            }
            return result.ToArray();
        }

        private static void AppendSubIdentifier(List<byte> output, long value)
        {
            var stack = new Stack<byte>();
            stack.Push((byte)(value & 0x7f));
            value >>= 7;
            while (value > 0)
            {
                stack.Push((byte)(0x80 | (value & 0x7f)));
                value >>= 7;
            }
            output.AddRange(stack);
        }

        public int CompareTo(ObjectIdentifier other)
        {
            if (ReferenceEquals(other, null))
            {
                return 1;
            }
            for (int i = 0; i < Math.Min(_arcs.Length, other._arcs.Length); ++i)
            {
                var c = _arcs[i].CompareTo(other._arcs[i]);
                if (c != 0)
                {
                    return c;
                }
            }
            return _arcs.Length.CompareTo(other._arcs.Length);
        }

        /// <summary>
        /// Compares with the text form of an identifier; 0 when both name the same arcs.
        /// </summary>
        public int CompareTo(string other)
        {
            return CompareTo(Parse(other));
        }

        public bool Equals(ObjectIdentifier other)
        {
            return !ReferenceEquals(other, null) && _arcs.SequenceEqual(other._arcs);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as ObjectIdentifier);
        }

        public override int GetHashCode()
        {
            long h = 17;
            foreach (var a in _arcs)
            {
                h = h * 31 + a;
            }
            return h.GetHashCode();
        }

        public static bool operator ==(ObjectIdentifier a, ObjectIdentifier b)
        {
            return ReferenceEquals(a, b) || (!ReferenceEquals(a, null) && a.Equals(b));
        }

        public static bool operator !=(ObjectIdentifier a, ObjectIdentifier b)
        {
            return !(a == b);
        }

        public override string ToString()
        {
            return string.Join(".", _arcs);
        }
    }
}
