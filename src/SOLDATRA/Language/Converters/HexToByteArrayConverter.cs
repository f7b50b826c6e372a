/*
 * Turns a hexadecimal string, with an optional lowercase "0x" prefix, into a byte array in two
 * passes over the text. The first pass counts and checks every digit, then allocates the array.
 * The second pass writes each digit into the high or low nibble of its byte. With an odd digit
 * count, the last byte keeps only a high nibble: "1A3" gives 0x1A, 0x30. An empty string gives an
 * empty array, and an uppercase "0X" prefix throws because 'X' is not a digit.
 */
namespace SOLDATRA.Language.Converters
{
    using System;
    
    class HexToByteArrayConverter
    {
        public byte[] Convert( string text )
        {
            if (text.StartsWith("0x"))
                text = text.Substring(2);
            int n = 0;
            byte[] ret = null;
            int j = 0;

            // Pass 1 only validates and counts. Because of this, a bad character throws before any
            // array exists, and ret is non-null by the time pass 2 uses it.
            for (int p = 1; p <= 2; ++p)
            {
                foreach (char c in text)
                {
                    int v;
                    if(1==p)
                    {
                        v = ConvertDigit(c);
                        n += 1;                        
                    }
                    else
                    {
                        v = ConvertDigit(c);
                        bool odd = (0 != (j & 1));
                        // An even j fills the high nibble (shift 4), and the following odd j ORs
                        // into the low nibble of the same byte at index j / 2.
                        ret[j >> 1] |= (byte)(v << (odd ? 0 : 4));
                        j += 1;                        
                    }
                }
                
                if(1==p)
                {
                    // Rounds n up to even, then halves it: n = 5 becomes 6, giving 3 bytes, and n
                    // = 4 gives 2 bytes.
                    int m = ((n + 1) & -2) >> 1;
                    ret = new byte[m];
                }
            }

            return ret;
        }

        private int ConvertDigit(char c)
        {
            if ('0' <= c && c <= '9')
            {
                return c - '0';            
            }
            if ('a' <= c && c <= 'f')
            {
                return c - 'a' + 10;
            }
            if ('A' <= c && c <= 'F')
            {
                return c - 'A' + 10;
            }

            // Reached for any character outside 0-9, a-f and A-F, including whitespace.
            throw new ArgumentException("string data contains non-hexadecimal symbols.");
        }
    }
}
