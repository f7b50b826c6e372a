/*
 * Reads and writes the identifier and length octets that begin each BER element.
 * DecodeTagAndLength pulls bytes one at a time from a caller-supplied source through a small state
 * machine. It returns the tag and the content length and stops right after the last length byte,
 * so the next read gets the first content byte. EncodeTagAndLength writes the tag's bytes, then
 * the length in short or long form, through the output callback. Content bytes are not touched by
 * either method.
 */
using Common;
using System;

namespace Serialization.BER
{
    public class X690Parser : TLVParserBase
    {
        public static (Tag, int) DecodeTagAndLength(Func<byte> input)
        {
            // States: 1 is the first identifier byte, 2 is further tag-number bytes, 3 is the
            // first length byte, 4 is the long-form length bytes, and 0 is done.
            int state = 1;
            byte[] id = new byte[16];
            int i = 0;
            int length = 0;
            int lengthBytes = 0;
            while (0 < state)
            {
                byte b = input();
                switch (state)
                {
                    case 1:
                        {
                            id[i++] = b;
                            // All five low bits set means the tag number continues in the
                            // following bytes. Each of those has its high bit set except the last.
                            if (0x1f == (0x1f & b))
                            {
                                state = 2;
                            }
                            else
                            {
                                state = 3;
                            }
                            break;
                        }
                    case 2:
                        {
                            id[i++] = b;
                            if (0x80 != (0x80 & b))
                            {
                                state = 3;
                            }
                            break;
                        }
                    case 3:
                        {
                            if (0x80 == (0x80 & b))
                            {
                                // In long form the low seven bits count the length bytes that
                                // follow. A bare 0x80 has a count of zero and is rejected with
                                // NotSupportedException.
                                lengthBytes = (int)b & 0x7f;
                                if (0 < lengthBytes)
                                {
                                    state = 4;
                                }
                                else
                                {
                                    throw new System.NotSupportedException();
                                }
                            }
                            else
                            {
                                length = (int)b;
                                state = 0;
                            }
                            break;
                        }
                    case 4:
                        {
                            // Length bytes accumulate big-endian: 0x82 0x01 0x00 reads a count of
                            // 2 and gives length 256.
                            length = (length << 8) + (int)b;
                            if (--lengthBytes <= 0)
                            {
                                state = 0;
                            }
                            break;
                        }
                }
            }

            id = id.Extract(0, i);
            return (new X690Tag(id), length);
        }

        public static void EncodeTagAndLength(Tag tag, int length, Action<byte[]> output)
        {
            int i = 0;
            byte[] bytes = new byte[16];

            output(tag.GetBytes());

            // Lengths under 128 take one byte. Larger ones are written low byte first, then
            // prefixed with 0x80 plus the byte count and reversed. For 300 (0x012C) the buffer
            // holds 2C 01 82, which becomes 82 01 2C.
            if (length < 128)
            {
                bytes[i++] = (byte)length;
            }
            else
            {
                int l = length;
                while (0 < l)
                {
                    byte b = (byte)l;
                    l >>= 8;
                    bytes[i++] = b;
                }
                bytes[i] = (byte)(128 + i);
                i++;
                Array.Reverse(bytes, 0, i);
            }

            bytes = bytes.Extract(0, i);
            output(bytes);
        }
    }
}
