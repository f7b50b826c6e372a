namespace Serialization.MIME
{
    /// <summary>
    /// Provides character set interpretation of incoming bytes for MIME parsing.
    /// </summary>
    public static class MimeCharacterSets
    {
        /// <summary>
        /// Returns <see langword="true"/> if <paramref name="b"/> is printable; <see langword="false"/> otherwise.
        /// </summary>
        /// <param name="b"></param>
        /// <returns></returns>
        public static bool IsPrintable(int b)
        {
            // Space (32) counts as not printable here, unlike IsPrintableOrWhiteSpace.
            return b switch
            {
                // CTL           = <any US-ASCII control character
                //                 (octets 0 - 31) and DEL (127)>            
                < 33 or > 126 => false,
                _ => true
            };
        }

        /// <summary>
        /// Returns <see langword="true"/> if <paramref name="b"/> is printable or whitespace; <see langword="false"/> otherwise.
        /// </summary>
        /// <param name="b"></param>
        /// <returns></returns>
        public static bool IsPrintableOrWhiteSpace(int b)
        {
            // Space and horizontal tab count as allowed; CR, LF and bytes from 127 upward do not.
            return b switch
            {
                // CTL           = <any US-ASCII control character
                //                 (octets 0 - 31) and DEL (127)>            
                (>= 33) and ( < 127) => true,
                32 or 9 => true,
                _ => false
            };
        }

        /// <summary>
        /// Returns <see langword="true"/> if <paramref name="b"/> is a space; <see langword="false"/> otherwise.
        /// </summary>
        /// <param name="b"></param>
        /// <returns></returns>
        public static bool IsSpace(int b)
        {
            return b switch
            {
                32 => true,
                9 => true,
                _ => false
            };
        }

        /// <summary>
        /// Returns <see langword="true"/> if <paramref name="b"/> is a space or end-of-line character; <see langword="false"/> otherwise.
        /// </summary>
        /// <param name="b"></param>
        /// <returns></returns>
        public static bool IsSpaceOrEndOfLine(int b)
        {
            return b switch
            {
                32 or 9 or 13 or 10  => true,
                _ => false
            };
        }


        /// <summary>
        /// Returns <see langword="true"/> if <paramref name="b"/> is a boundary character; <see langword="false"/> otherwise.
        /// </summary>
        /// <param name="b"></param>
        /// <returns></returns>
        public static bool IsBoundaryCharacter(int b)
        {
            // The duplicated 39 in the second arm changes nothing because the first match wins;
            // the result is digits, letters, space and the listed punctuation.
            return b switch
            {
                (>= 48) and (<= 57) => true,
                (>= 97) and (<= 122) => true,
                (>= 65) and (<= 90) => true,
                39 or 40 or 41 => true,
                39 or 43 or 45 or 44 or 46 or 47 or 58 or 61 or 63 or 32 or 95 => true,
                _ => false
            };
        }

        /// <summary>
        /// Returns <see langword="true"/> if <paramref name="b"/> is a 7-bit character; <see langword="false"/> otherwise.
        /// </summary>
        /// <param name="b"></param>
        /// <returns></returns>
        public static bool IsSevenBitCharacter(int b)
        {
            // Printable ASCII plus tab, CR and LF are accepted; other control bytes and anything
            // from 127 upward are rejected.
            if ((32 <= b) && (b < 127))
            {
                return true;
            }

            return b switch
            {
                9 or 13 or 10 => true,
                _ => false
            };
        }

        /// <summary>
        /// Returns <see langword="true"/> if <paramref name="b"/> is a multibyte UTF-8 character; <see langword="false"/> otherwise.
        /// </summary>
        /// <param name="b"></param>
        /// <returns></returns>
        public static bool IsUTF8MultiByte(int b)
        {
            // Only the top bit is tested, so lead and continuation bytes both return true and the
            // sequence is not checked for validity.
            return (b & 0b1000_0000) != 0;
        }

        /// <summary>
        /// Returns the encoding index of <paramref name="b"/>; -1 if not valid.
        /// </summary>
        /// <param name="b"></param>
        /// <returns></returns>
        public static int Base64Index(int b)
        {
            // Padding '=' maps to 64, just past the 0 to 63 data range, so callers can tell it
            // apart from data; for example 'a' gives 26 and '0' gives 52.
            if (b >= 'A' && b <= 'Z')
            {
                return b - 'A';
            }
            if (b >= 'a' && b <= 'z')
            {
                return (b - 'a') + 26;
            }
            if (b >= '0' && b <= '9')
            {
                return (b - '0') + 52;
            }
            if (b == '+')
            {
                return 62;
            }
            if (b == '/')
            {
                return 63;
            }
            if (b == '=')
            {
                return 64;
            }
            return -1;
        }

        /// <summary>
        /// Returns encoded BASE-64 character given its <paramref name="index"/>.
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        public static byte Base64Character(int index)
        {
            // Accepts 0 to 64 with 64 giving '='; any other index throws IndexOutOfRangeException.
            return (byte)"ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/="[index];
        }

        /// <summary>
        /// Return hexadecimal encoded character for digit of given <paramref name="index"/>.
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        public static byte HexCharacter(int index)
        {
            // Produces uppercase digits only; an index outside 0 to 15 throws.
            return (byte)"0123456789ABCDEF"[index];
        }

        /// <summary>
        /// Return hexadecimal index given encoded hexadecimal character <paramref name="b"/>.
        /// </summary>
        /// <param name="b"></param>
        /// <returns></returns>
        public static int HexIndex(int b)
        {
            if (b >= '0' && b <= '9')
            {
                return b - '0';
            }
            if (b >= 'A' && b <= 'F')
            {
                // Upper and lower case hex digits are both accepted, so 'B' and 'b' each give 11.
                return (b - 65) + 10;
            }

            if (b >= 'a' && b <= 'f')
            {
                return (b - 97) + 10;
            }

            return -1;
        }
    }
}
