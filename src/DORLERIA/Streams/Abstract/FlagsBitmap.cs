/*
 * Packs boolean flags seven to a byte, keeping each byte's high bit (0x80) to mark that another
 * byte follows. Subclasses set and read flags by index, and both Bytes and GetBytes hand out a
 * copy of the packed form.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DORLERIA.Streams.Abstract
{
    /// <summary>
    /// Bit-packed flags utility
    /// </summary>
    public abstract class FlagsBitmap
    {
        private readonly List<byte> _bytes;


        public byte[] Bytes => _bytes.ToArray();

        public FlagsBitmap()
        {
            _bytes = new List<byte>();
        }

        public FlagsBitmap(IEnumerable<byte> list)
        {
            _bytes = list.ToList();
        }

        public byte[] GetBytes() => _bytes.ToArray();

        protected void SetBit(int index, bool value)
        {
            int byteindex = index / 7;
            int bitindex = index % 7;

            // Grows the list up to the target byte, marking the old last byte with 0x80 before
            // each append. For example, setting index 9 on an empty list adds byte 0, then flags
            // it and adds byte 1, whose bit 2 is then set.
            while (byteindex >= _bytes.Count)
            {
                if (_bytes.Count > 0) _bytes[_bytes.Count - 1] |= 0x80;
                _bytes.Add(0);
            }

            if (value)
            {
                _bytes[byteindex] = (byte)(_bytes[byteindex] | (1 << bitindex));
            }
            else
            {
                _bytes[byteindex] = (byte)(_bytes[byteindex] & ~(1 << bitindex));
            }
        }

        protected bool GetBit(int index)
        {
            bool value;

            int byteindex = index / 7;
            int bitindex = index % 7;

            // Bits beyond the stored bytes read as false. Clearing a bit never shrinks the list.
            if (byteindex < _bytes.Count)
            {
                value = (_bytes[byteindex] & (1 << bitindex)) != 0;
            }
            else
            {
                value = false;
            }
            return value;
        }
    }
}
