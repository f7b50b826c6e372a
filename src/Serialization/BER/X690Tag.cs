/*
 * An X.690 tag built either from class, constructed flag and number, or parsed from identifier
 * bytes. Bit 0x20 sets constructed and the top two bits give the class. A single byte such as 0x30
 * gives class 0, constructed, number 0x10. Longer identifiers take seven bits from each byte after
 * the first.
 */
using System;

namespace Serialization.BER
{
    public class X690Tag : Tag
    {
        public X690Tag(TagClass cls, bool constructed, int number) : base(cls, constructed, number)
        {
        }

        public X690Tag(byte[] tagBytes)
        {
            _bytes = new byte[tagBytes.Length];
            System.Array.Copy(tagBytes, _bytes, tagBytes.Length);
            IsConstructed = 0 != (_bytes[0] & 0x20);
            Class = (TagClass)(_bytes[0] >> 6);
            if (1 == _bytes.Length)
            {
                Number = _bytes[0] & 0x1f;
            }
            else
            {
                Number = 0;
                for (int i = 1; i < _bytes.Length; ++i)
                {
                    Number = (Number << 7) + (_bytes[i] & 0x7f);
                }
            }
        }
    }
}
