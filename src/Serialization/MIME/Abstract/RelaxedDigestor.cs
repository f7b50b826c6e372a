using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography;

using Serialization.MIME.Headers;
using System.Text.RegularExpressions;

namespace Serialization.MIME.Abstract
{
    /// <summary>
    /// The algorithm used to compute [DomainKeys] mail signatures.
    /// </summary>
    /// <remarks>
    /// Source: http://tools.ietf.org/html/rfc4871#section-3.4.4
    /// 
    /// To create the output of the Header Relaxed canonicalization 
    /// algorithm, the following steps are taken.  
    /// 
    /// o  Convert all header field names (not the header field values) to 
    ///    lowercase.  For example, convert "SUBJect: AbC" to "subject: AbC". 
    /// 
    /// o  Unfold all header field continuation lines on a per-header field 
    ///    basis, as specified in Section 2.2.3 of [RFC2822]. 
    /// 
    /// o  Convert all sequences of one or more WSP characters to a single SP 
    ///    character. 
    ///    
    /// o  Delete all WSP characters at the end of each unfolded header field 
    ///    value. 
    /// 
    /// o  Delete any WSP characters remaining before and after the colon 
    ///    separating the header field name from the header field value.  The 
    ///    colon separator MUST be retained. 
    ///    
    /// The output is in the form:
    /// 
    /// canonicalized-header = header-name COLON SP header-value CRLF
    /// 
    /// where header-name and header-value are as defined in the 
    /// section.
    /// </remarks>
    internal abstract class RelaxedDigestor: Digestor
    {
        /// <summary>
        /// Single space written in place of a collapsed whitespace run.
        /// </summary>
        static readonly byte[] _space = new byte[] { 32 };
        /// <summary>
        /// State: 0 is inside content, 1 is inside a whitespace run, 11 means a CR was seen, 12
        /// means CRLF was seen; values above 10 mean a line break is pending.
        /// </summary>
        int _state;
        /// <summary>
        /// Line breaks counted but not yet written; they are only emitted ahead of later content,
        /// so trailing empty lines never reach the hash.
        /// </summary>
        int _linecount;
        /// <summary>
        /// True once any body content has been written.
        /// </summary>
        bool _hasContent;

        protected RelaxedDigestor(string key)
            : base(key)
        {
            _state = 0; // idle.
        }

        public override void WriteHeaders(IEnumerable<IMimeHeader> headers)
        {
            foreach (var header in headers)
            {
                // Lowercase the header name.
                // Remove all form feeds and carriage return.
                // Write the header name and its value.
                var value = header.Value;

                // Normalize all whitespace inbetween the content to " ".
                value = new Regex(@"\s+").Replace(value, m => " ");

                string line = header.Name.ToLower() + ":" + value;
                // The signature header goes in without a trailing CRLF, as it is the last line
                // hashed.
                if (!(header is DkimSignatureHeader))
                {
                    line += "\r\n";
                }

                var bytes = Encoding.ASCII.GetBytes(line);
                // Header lines pass through Write, so they get the same whitespace and line-break
                // handling as the body.
                Write(bytes, 0, bytes.Length);
            }
        }

        /// <summary>
        /// Body canonicalization: whitespace runs inside a line become one space, whitespace at
        /// line end is dropped, and CRLFs are deferred. Example: "a \t b \r\n\r\n" hashes as "a b"
        /// and leaves two pending CRLFs.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int length)
        {
            // Blocks of all whitespace are significant.

            // $ echo -n "\t \t \r\n \t\r\n" | hexdump -C
            // 00000000  09 20 09 20 0d 0a 20 09  0d 0a  |. . .. ...|

            var end = offset + length;
            var s = offset; // start index of current content block.
            var p = offset; // pointer of next data

            // State lives in fields, so a whitespace run or CRLF split across two Write calls is
            // still handled as one.
            for (; p < end; p++)
            {
                var c = (char)buffer[p];

                switch (c)
                {
                    case '\t':
                    case ' ':

                        // We have content w/o line break.
                        if (10 < _state)
                        {
                            s = p;
                            _state = 0;
                        }

                        if (_state == 0)
                        {
                            // We are in idle mode (no line break). 
                            _state = 1; // consume space

                            // Content before the run is written now; the run itself is written as
                            // one space only if content follows on the same line.
                            if (s < p) // there is content w/o line break.
                            {
                                WriteLineContent(buffer, s, p - s);
                            }
                        }
                        break;

                    case '\r':
                        // not consuming space after line break (we are dropping leading header space).

                        if (1 == _state)
                        {
                            // A CR ends a whitespace run without writing it, which drops trailing
                            // whitespace.
                            _state = 11; // consume \r
                        }
                        else
                        if (_state == 0)
                        {
                            WriteLineContent(buffer, s, p - s);
                            _state = 11; // consume \r
                        }
                        else
                        if (12 == _state)   // \r\n\r
                        {
                            _state = 11; // consume \r
                        }
                        break;

                    case '\n':
                        // Only CR followed by LF counts as a line break; a lone LF is ignored.
                        if (11 == _state)	// \r\n
                        {
                            _linecount++;
                            _state = 12;
                        }
                        break;

                    default:

                        // end space consumption (=> start idle mode on first non-space char)
                        if (10 < _state)
                        {
                            s = p;
                            _state = 0;
                        }

                        // possibly flush interior space (following a space consumption)
                        if (1 == _state)
                        {
                            // This must be any interior space (non-leading)
                            WriteLineContent(_space, 0, 1); // flush previous SP
                            _state = 0; // idle
                            s = p; // s already remembered first non-white char
                        }

                        break;
                }
            }


            // A final block ...
            if (s < end && _state == 0)  // assert(p == end)
            {
                WriteLineContent(buffer, s, end - s);
            }
        }

        protected override void OnBeforeGetValue()
        {
            if (WantBody && _hasContent)
            {
                // Adds one closing CRLF; pending empty lines are never written, so a non-empty body
                // always ends with exactly one CRLF.
                WriteToBeDigested(CRLF, 0, CRLF.Length);
            }
        }

        void WriteLineContent(byte[] buffer, int offset, int length)
        {
        /*
            2.1.  Message Line Processing

                Both simple and relaxed canonicalization process a message on a 
                line-by-line basis.

                The message is processed from lines (CRLF delimited sequence of 
                octets).  Empty lines at the end of the message body (at the end of 
                the message, specifically where previous CRLF occurred) MUST be 
                suppressed.  In other words, CRLF sequences at the end of the body 
                MUST be suppressed.  Otherwise, empty lines MUST NOT be suppressed 
                or modified.
            */
         
            // write pending message body CRLF
            while (0 < _linecount)
            {
                // Pending line breaks are written just before the next content, which keeps
                // interior empty lines.
                WriteToBeDigested(CRLF, 0, CRLF.Length);
                _linecount--;
            }

            WriteToBeDigested(buffer, offset, length);
            _hasContent |= 0 < length;
        }
    }
}
