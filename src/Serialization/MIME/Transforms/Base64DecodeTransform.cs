namespace Serialization.MIME.Transforms
{
    /// <summary>
    /// Decodes the base64 content transfer encoding (RFC 2045 6.8). Line breaks and other
    /// characters outside the alphabet are ignored; a quantum split over two calls is carried
    /// over; '=' ends the data.
    /// </summary>
    internal class Base64DecodeTransform : IMimeTransferEncodingTransform
    {
        int _bits;
        int _count;
        bool _padded;

        public void Transform(byte[] ibuffer, int ioffset, ref int icount, byte[] obuffer, int ooffset, ref int ocount, bool final)
        {
            int i = 0;
            int o = 0;
            for (; i < icount; ++i)
            {
                var c = ibuffer[ioffset + i];
                if (c == '=')
                {
                    // the bits left over are padding
                    _padded = true;
                    _bits = 0;
                    _count = 0;
                    continue;
                }

                var v = Decode(c);
                if (v < 0 || _padded)
                {
                    continue;
                }

                // a sixth bit group that completes an octet needs room for it
                if (_count >= 2 && o >= ocount)
                {
                    break;
                }

                _bits = (_bits << 6) | v;
                _count += 6;
                if (_count >= 8)
                {
                    _count -= 8;
                    obuffer[ooffset + o++] = (byte)(_bits >> _count);
                    _bits &= (1 << _count) - 1;
                }
            }

            icount = i;
            ocount = o;
        }

        static int Decode(byte c)
        {
            if (c >= 'A' && c <= 'Z') return c - 'A';
            if (c >= 'a' && c <= 'z') return c - 'a' + 26;
            if (c >= '0' && c <= '9') return c - '0' + 52;
            if (c == '+') return 62;
            if (c == '/') return 63;
            return -1;
        }
    }
}
