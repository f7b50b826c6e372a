using System;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;

using Common;

using Serialization.MIME;
using Serialization.MIME.Transforms;

namespace Serialization.Encodings
{
    /// <summary>
    /// Utility mime-part decoder.
    /// </summary>
    public class Rfc2047Encoding
    {
        /// <summary>
        /// Matches an encoded word, a whitespace run, or a word or any other single character, which
        /// is kept as plain text.
        /// </summary>
        static readonly Regex _ex = new Regex(@"(?<qsection>\=\?(?<charset>[^\?]+)\?(?<enc>[qQbB])\?(?<body>[^\?]*)\?\=)|(?<space>[\s]+)|(?<plain>[\w]+|\S)");
        static readonly Regex _reqseq = new Regex(@"[^A-Za-z0-9 ]+");

        /// <summary>
        /// Input with no encoded word is returned unchanged; otherwise only whitespace between two
        /// encoded words is dropped.
        /// </summary>
        public string Decode(string encoded)
        {
            var count = 0;
            var afterword = -1;
            Group qsection, plain, space;
            string charset, enc, body;
            var buffer = new StringBuilder();

            foreach (Match m in _ex.Matches(encoded))
            {
                qsection = m.Groups["qsection"];
                plain = m.Groups["plain"];
                space = m.Groups["space"];

                if (qsection.Success)
                {
                    charset = m.Groups["charset"].Value;
                    enc = m.Groups["enc"].Value;
                    body = m.Groups["body"].Value;

                    // Whitespace between two encoded words is not part of the text.
                    if (0 <= afterword)
                    {
                        buffer.Length = afterword;
                    }

                    // RFC says ASCII or Quoted-Printable, not space, so 
                    // avoid taking hex 20 for space to get '=20' whe converting 
                    // literal space to '_'
                    body = body.Replace('_', ' ');

                    bool isbin = enc.ToLower() == "b";
                    buffer.Append(GetText(body, charset, isbin));
                    afterword = buffer.Length;
                    count++;
                    continue;
                }

                if (plain.Success)
                {
                    buffer.Append(m.Groups["plain"].Value);
                    afterword = -1;
                    continue;
                }

                if (space.Success)
                {
                    buffer.Append(space.Value);
                    continue;
                }
            }

            // Without an encoded word the original text is kept, so plain names keep their spacing
            // and punctuation.
            if (0 < count)
            {
                return buffer.ToString();
            }

            return encoded;
        }

        public string Encode(string plain)
        {
            // Only text containing a character other than ASCII letters, digits or space is
            // encoded, always as UTF-8 base64.
            if (_reqseq.IsMatch(plain))
            {
                var buffer = new StringBuilder();
                buffer.Append(@"=?utf-8?B?");
                buffer.Append(Convert.ToBase64String(Encoding.UTF8.GetBytes(plain)));
                buffer.Append(@"?=");
                return buffer.ToString();
            }

            return plain;
        }

        string GetText(string text, string charset, bool binary)
        {
            // 1.Apply Name or Character Codec to get coded-stream in text

            Encoding encoding;
            try
            {
                // An unknown charset falls back to ASCII with a warning rather than failing the
                // header.
                encoding = Encoding.GetEncoding(charset);
            }
            catch (Exception e)
            {
                encoding = Encoding.ASCII;
                Log.Warning("W2709-03: RFC-2047 charset {1} was not found, using default [{2}]:\n{3}", this, charset.Quote(QuoteFormat.SingleQuoteEscapeDuplicate), encoding, e.ToSummaryString());
            }

            byte[] bytes;

            using (var stream = new MemoryStream())
            {
                // 2.Use Byte-Level Transfer Encoding to convert the coded-stream to encoded-stream
                var streamwriter = new StreamWriter(stream, Encoding.ASCII, 512, true);
                streamwriter.Write(text);
                streamwriter.Flush();
                bytes = stream.ToArray();
                // Make a destination buffer that is much larger than the length of the body.
                // There needs to be plenty of room in the destination buffer for the
                // transform to succeed.
                byte[] buffer = new byte[bytes.Length + 16];

                // These are the actual buffer lengths that will be passed to Transform.
                // inputCount and outputCount will be set to the number of bytes
                // successfully transformed on return.
                int inputCount = bytes.Length;
                int outputCount = buffer.Length;

                IMimeTransferEncodingTransform transform;
                if (binary)
                {
                    transform = new Base64DecodeTransform();
                }
                else
                {
                    transform = new QuotedPrintableDecodeTransform();
                }

                // True indicates this is the last block
                transform.Transform(bytes, 0, ref inputCount, buffer, 0, ref outputCount, true);

                // Only the bytes the transform reports as written are read back.
                using (var st = new MemoryStream(buffer, 0, outputCount))
                {
                    using (var sr = new StreamReader(st, encoding))
                    {
                        return sr.ReadToEnd();
                    }
                }
            }
        }
    }
}
