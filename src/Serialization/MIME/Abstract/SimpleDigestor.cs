using System.Collections.Generic;
using System.Text;
using System.Security.Cryptography;

using Serialization.MIME.Headers;


namespace Serialization.MIME.Abstract
{
    /// <summary>
    /// The algorithm used to compute [DomainKeys] mail signatures.
    /// </summary>
    /// <remarks>
    /// Source: http://tools.ietf.org/html/rfc4871#section-3.4.1
    /// 
    /// The 'simple' message canonicalization algorithm does not
    /// change the header in any way. Header fields must be presented to the signing 
    /// or verification algorithm exactly as they are in the message being signed or 
    /// verified.  In particular, header field names must not be case folded and 
    /// whitespace must be preserved.
    /// </remarks>
    internal abstract class SimpleDigestor: Digestor
    {
        /// <summary>
        /// Line breaks are held back like in the relaxed form, but no other bytes are changed.
        /// </summary>
        int _state; // 0 = idle, 1 = \r, 2 = \n
        int _linecount;
        public SimpleDigestor(string key)
            : base(key)
        {
        }

        public override void WriteHeaders(IEnumerable<IMimeHeader> headers)
        {
            foreach (var h in headers)
            {
                // Name and value are hashed unchanged with ": " and CRLF added.
                var bytes = Encoding.UTF8.GetBytes(h.Name + ": " + h.Value + "\r\n");
                WriteToBeDigested(bytes, 0, bytes.Length);
            }
        }

        /// <summary>
        /// Any bytes other than CRLF pairs are passed through as is; CRLFs are counted and written
        /// only before later content, so trailing empty lines are dropped. Example: "x\r\n\r\n"
        /// hashes "x" and leaves two pending.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int length)
        {
            char b;
            int s, i;
            // s is start pos of 
            // i is index pointer
            s = i = offset;

            for (; i < offset + length; ++i)
            {
                // get next char.
                b = (char)buffer[i];

                if (_state == 0) // idle, write out lazily
                {
                    if (b == '\r')
                    {
                        // write pending content, flush line break
                        WDown(buffer, s, i - s);
                        // The CR is not written yet; it becomes part of the next block unless an
                        // LF follows.
                        s = i;
                        // need to absorb MIME ending closure CRLFCRLF.
                        _state = 1; // absorb \r
                    }
                    else
                    {
                        ; // absorb character
                    }
                }
                else
                if (1 == _state) // absorb \r 
                {
                    if (b == '\n')
                    {
                        _linecount++;
                        // accumulate MIME ending CRLFCRLF
                        _state = 2; // absorb \n
                    }
                    else // false alarm, dump CR and whatever we have
                    {
                        // write pending content, absorb line break
                        WDown(buffer, s, i - s);
                        s = i;
                        _state = 0; // revert to idle state
                    }
                }
                else
                if (2 == _state) // absorb \n
                {
                    if (b == '\r')  // but another!
                    {
                        // Skips past the LF so the pending break is not written as bytes.
                        s = i;
                        _state = 1; // absorb \r
                    }
                    else
                    {
                        s = i;
                        _state = 0; // start idle mode ...
                    }
                }
            }

            // trailing content ...
            if (_state == 0 && s < i)
            {
                WDown(buffer, s, i - s);
            }
        }

        protected override void OnBeforeGetValue()
        {
            if (WantBody)
            {
                // Closing CRLF, so a non-empty body ends with one line break.
                WDown2(CRLF, 0, CRLF.Length);
            }
        }

        void WDown(byte[] buffer, int offset, int length)
        {
            // Deferred line breaks go out before any content, so order in the hash matches the
            // input.
            while (0 < _linecount)
            {
                WDown2(CRLF, 0, CRLF.Length);
                _linecount--;
            }
            WDown2(buffer, offset, length);
        }

        void WDown2(byte[] buffer, int offset, int length)
        {
            WriteToBeDigested(buffer, offset, length);
        }
    }
}
