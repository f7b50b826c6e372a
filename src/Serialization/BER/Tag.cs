using System;
using System.Collections.Generic;

namespace Serialization.BER
{
    /// <summary>
    /// Identifier octets of a BER element: the tag class, the primitive/constructed bit and the
    /// tag number. Two tags are equal when class, constructed bit and number agree, whatever
    /// their runtime type.
    /// </summary>
    public class Tag
    {
        /// <summary>
        /// The end-of-contents tag [UNIVERSAL 0]; BERReader returns it when a constructed element
        /// (or the input) has no more elements.
        /// </summary>
        public static readonly Tag EndTag = new Tag(TagClass.UNIVERSAL, false, 0);

        public TagClass Class { get; protected set; }

        public bool IsConstructed { get; protected set; }

        public int Number { get; protected set; }

        /// <summary>
        /// True for the end-of-contents tag.
        /// </summary>
        public bool IsEndTag => Class == TagClass.UNIVERSAL && !IsConstructed && Number == 0;

        protected byte[] _bytes;

        protected Tag()
        {
        }

        public Tag(TagClass cls, bool isStructure, int number)
        {
            if (number < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(number), "E2041-01: tag number must not be negative.");
            }

            Class = cls;
            IsConstructed = isStructure;
            Number = number;
            _bytes = Encode(cls, isStructure, number);
        }

        /// <summary>
        /// Returns the identifier octets (X.690 8.1.2).
        /// </summary>
        public byte[] GetBytes()
        {
            if (_bytes == null)
            {
                _bytes = Encode(Class, IsConstructed, Number);
            }
            return (byte[])_bytes.Clone();
        }

        /// <summary>
        /// Reads a tag from count identifier octets at offset. X690 numbers multi-octet tags in
        /// base 128; EMV takes the identifier octets themselves as the number.
        /// </summary>
        public static Tag Parse(TagMode mode, byte[] data, int offset, int count)
        {
            if (data == null || count < 1 || offset < 0 || offset + count > data.Length)
            {
                throw new BERException("E2041-02: tag identifier octets are missing.");
            }

            var bytes = new byte[count];
            Array.Copy(data, offset, bytes, 0, count);
            var tag = new X690Tag(bytes);
            if (mode == TagMode.EMV && count > 1)
            {
                int number = 0;
                foreach (var b in bytes)
                {
                    number = (number << 8) | b;
                }
                tag.Number = number;
            }
            return tag;
        }

        /// <summary>
        /// Name of the tag: the field name in UniversalTags for universal tags, else class and
        /// number, e.g. "[CONTEXT 3]".
        /// </summary>
        public string GetASN1Name()
        {
            var descriptor = TagSet.Universal.GetDescriptor(this);
            if (descriptor != null)
            {
                return descriptor.Name;
            }
            return ToString();
        }

        /// <summary>
        /// How the content of an element with this tag is read, from its TagDescriptor.
        /// </summary>
        public TagDataFormat GetDataFormat()
        {
            var descriptor = TagSet.Universal.GetDescriptor(this);
            return descriptor != null ? descriptor.EncodeAs : TagDataFormat.undefined;
        }

        internal static byte[] Encode(TagClass cls, bool constructed, int number)
        {
            byte first = (byte)(((int)cls << 6) | (constructed ? 0x20 : 0));
            if (number < 0x1f)
            {
                return new[] { (byte)(first | number) };
            }

            var tail = new List<byte>();
            int n = number;
            tail.Add((byte)(n & 0x7f));
            n >>= 7;
            while (n > 0)
            {
                tail.Add((byte)(0x80 | (n & 0x7f)));
                n >>= 7;
            }
            tail.Add((byte)(first | 0x1f));
            tail.Reverse();
            return tail.ToArray();
        }

        public override bool Equals(object obj)
        {
            var other = obj as Tag;
            return !ReferenceEquals(other, null)
                && other.Class == Class
                && other.IsConstructed == IsConstructed
                && other.Number == Number;
        }

        public override int GetHashCode()
        {
            return (Number << 3) ^ ((int)Class << 1) ^ (IsConstructed ? 1 : 0);
        }

        public static bool operator ==(Tag a, Tag b)
        {
            if (ReferenceEquals(a, b))
            {
                return true;
            }
            if (ReferenceEquals(a, null) || ReferenceEquals(b, null))
            {
                return false;
            }
            return a.Equals(b);
        }

        public static bool operator !=(Tag a, Tag b)
        {
            return !(a == b);
        }

        public override string ToString()
        {
            return "[" + Class + (IsConstructed ? " C " : " P ") + Number + "]";
        }
    }
}
