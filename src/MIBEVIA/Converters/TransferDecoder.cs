/*
 * Turns a transfer in one of four wrappings into a TransferMessage, and formats the two URI
 * wrappings. TryDecodeTransferMessage picks an unwrapper by the first input byte and parses the
 * resulting bytes as BER. It then tries decoding a full transfer and, failing that, a bare coin
 * token. The unwrappers each return raw DER bytes.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

using Common;

using MIBEVIA.Data.Coins;
using MIBEVIA.Messages;
using MIBEVIA.Serialization;

using Serialization.BER;

namespace MIBEVIA.Converters
{
    public static class TransferDecoder
    {
        /// <summary>
        /// Constant false, so the warning in the decode loop is never logged.
        /// </summary>
        private static bool ShowVerbose => false;

        /// <summary>
        /// Every failure throws rather than returning null. That covers null input, fewer than 5
        /// raw bytes, an unknown first byte, a parse error, and no decoder succeeding.
        /// </summary>
        public static TransferMessage TryDecodeTransferMessage(byte[] argument)
        {
            BERNode node;
            TransferMessage transfer = null;

            if (argument == null)
            {
                throw new ArgumentNullException(nameof(argument));
            }

            if (argument.Length < 5)
            {
                throw new ArgumentException("E5090-01: argument too short.");
            }

            // Differentiate binary patterns for different transfer containers.
            var firstByte = argument[0];
            // 0x30 is a DER SEQUENCE tag and is used as is. 0x2D is the ASCII hyphen of an armored
            // Base64 block, 0x68 the 'h' of an http or https URI, and 0x76 the 'v' of a vx: URI.
            if ((0x30) == firstByte)
            {
                // Application transfer directly.
            }
            else if ((0x2D) == firstByte)
            {
                argument = DecodeBase64(argument);
            }
            else if ((0x68) == firstByte)
            {
                argument = DecodeBrowserURI(argument);
            }
            else if ((0x76) == firstByte)
            {
                argument = DecodeApplicationURI(argument);
            }
            else
            {
                throw new ArgumentException("E5090-02: unable to determine format.");
            }

            try
            {
                node = BERNode.Parse(argument);
            }
            catch(Exception ex)
            {
                throw new ApplicationException("E5090-04: DER format processing error.", ex);
            }

            // Try each decoder in turn until one succeeds.
            for (int step = 1; step < 3 && transfer == null; ++step)
            {
                try
                {
                    // continue returns to the for loop, which stops once transfer is non-null. A
                    // step that returns null or throws leaves transfer null, so the next step
                    // runs.
                    switch(step)
                    {
                        case 1:
                            transfer = VxDerSerializer.DecodeTransfer(node);
                            continue;

                        case 2:
                            var tokens = VxDerSerializer.DecodeCoinToken(node);
                            if (tokens != null)
                            {
                                // Wrap the coin token in a transfer message.
                                transfer = new TransferMessage();
                                // Stores the whole unwrapped DER input, not the decoded tokens.
                                // For example, vx:coin:MIhi stores the bytes Base64-decoded from
                                // MIhi.
                                transfer.Coin = argument;
                            }
                            continue;
                    }
                }
                catch (Exception ex)
                {
                    if (ShowVerbose) { Log.Create(LogSeverity.warning).WithHeader($"W5090-03: decoding step {step} failed:").WithExceptionData(ex).Submit(); }
                }
            }

            if (transfer == null)
            {
                throw new ArgumentException("E5090-05: transfer decoding unsuccessful.");
            }

            return transfer;
        }

        /// <summary>
        /// Extracts a DER transfer encoding from an https application URI.
        /// </summary>
        public static byte[] DecodeBrowserURI(byte[] argument)
        {
            byte[] result;
            string code = null;

            // https://webhost?transfer=MIiC...
            // http://host?coin=MIhi...
            Uri uri;
            if (!Uri.TryCreate(Encoding.ASCII.GetString(argument), UriKind.Absolute, out uri))
            {
                throw new ArgumentException("E5093-06: invalid URI.");
            }

            var nvmap = UriConverter.DecodeQueryString(uri.Query);
            // coin is checked before transfer, so ?coin=A&transfer=B decodes A. A null lookup
            // counts as absent.
            string coin = nvmap["coin"];
            if (coin != null)
            {
                code = coin;
            }
            else
            {
                string transfer = nvmap["transfer"];
                if (transfer != null)
                {
                    code = transfer;
                }
            }

            if (code == null)
            {
                throw new ArgumentException("E5093-07: URI parameter missing, expected coin or transfer.");
            }

            result = UriConverter.Base64Decode(code);

            return result;
        }

        /// <summary>
        /// DecodeBrowserURI reads this back only when kind is coin or transfer.
        /// TryDecodeTransferMessage routes it there only when schemeuri starts with 'h'.
        /// </summary>
        public static string EncodeBrowserURI(string schemeuri, string kind, byte[] content)
        {
            return $"{schemeuri}?{kind}={UriConverter.Base64Encode(content)}";
        }

        public static byte[] DecodeApplicationURI(byte[] argument)
        {
            byte[] result;

            // vx:coin:MIhi.../=
            // vx:transfer:MIiC.../=
            var parts = Encoding.ASCII.GetString(argument).Split(separator: new char[]{':'}, count: 3);
            // Splitting into at most three parts leaves any further colons in the payload.
            // vx:coin:MIhi gives vx, coin and MIhi. The two-part form vx:MIhi is also accepted,
            // because the last part is always taken as the payload and the middle part is never
            // checked.
            if (parts.Length < 2)
            {
                throw new ArgumentException("E5093-04: invalid application URI.");
            }

            if ("vx" != parts[0])
            {
                throw new ArgumentException($"E5093-05: unsupported scheme {parts[0].Quote(QuoteFormat.SingleQuoteEscapeDuplicate)}.");
            }

            var code = parts.Last();
            result = UriConverter.Base64Decode(code);
            return result;
        }

        /// <summary>
        /// Formats an application layer URI.
        /// </summary>
        public static string EncodeApplicationURI(string kind, byte[] content)
        {
            // OfType<string> drops a null kind, which gives vx:<payload>, the two-part form that
            // DecodeApplicationURI accepts.
            return new string[] { "vx", kind, UriConverter.Base64Encode(content) }.OfType<string>().ToSeparatorList(":");
        }

        private static byte[] DecodeBase64(byte[] content)
        {
            StringBuilder sb = new StringBuilder();
            using (var sr = new StringReader(UTF8Encoding.UTF8.GetString(content)))
            {
                string line;
                while ((line = sr.ReadLine()) != null)
                {
                    // Expected, removed prefix/suffix \-----\ and \--- ... ---\.
                    if (!line.StartsWith("-") && !string.IsNullOrWhiteSpace(line))
                    {
                        // Lines starting with '-' (header and footer) and blank lines are skipped.
                        // The rest are trimmed and joined, so '-----BEGIN X-----', 'MIIB',
                        // 'AbCd==', '-----END X-----' becomes MIIBAbCd==.
                        sb.Append(line.Trim());
                    }
                }
            }
            return System.Convert.FromBase64String(sb.ToString());
        }
    }
}
