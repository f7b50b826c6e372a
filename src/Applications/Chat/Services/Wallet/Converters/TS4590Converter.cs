using Serialization.BER;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

using Common;
using Applications.Chat.Services.Wallet.Test.Data;
using Applications.Chat.Data.Wallet;

namespace Applications.Chat.Services.Wallet.Converters
{
    /// <summary>
    /// Handling TS4590 transfer messages, Will be replaced
    /// with TS4596 proper requests/replies.
    /// </summary>
    static class TS4590Converter
    {
        /// <summary>
        /// Encode a TS4590 transfer message. Will be replaced.
        /// with TS4596 proper signed requests.
        /// </summary>
        /// <param name="argument"></param>
        /// <returns></returns>
        public static string EncodeTransferMessage(TS4590TransferData argument)
        {
            // One random byte is prepended so repeated transfers of identical data do not encode
            // to identical text; the decoder reads and ignores it.
            byte[] nonce = new byte[1];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(nonce);
            }

            var nodes = new List<BERNode> {
                BERNode.CreateOctetString(nonce),
                BERNode.CreateUTF8String(argument.Scheme),
                BERNode.CreateUTF8String(argument.Unit),
                BERNode.CreateUTF8String(argument.AmountText),
                BERNode.CreateUTF8String(argument.Coin)
            };
            // The reference is optional and travels as context-specific element 1, so a null
            // reference adds no element at all.
            string refs = argument.ReferenceText;
            if (refs != null)
            {
                nodes.Add(BERNode.CreateContextSpecific(1, BERNode.CreateUTF8String(refs)));
            }
            BERNode root = BERNode.CreateSequence(nodes.ToArray());

            return "-- BEGIN COIN\n" + Convert.ToBase64String(root.GetOuterBytes(), Base64FormattingOptions.InsertLineBreaks) + "\n-- END COIN";
        }

        private static byte[] DecodeBase64(byte[] content)
        {
            StringBuilder sb = new StringBuilder();
            string s;
            using (var sr = new StringReader(Encoding.UTF8.GetString(content)))
            {
                while ((s = sr.ReadLine()) != null)
                {
                    // Skips the BEGIN/END marker lines and blank lines, so only the Base64 body
                    // lines are joined before decoding.
                    if (!(s.StartsWith("-") || String.IsNullOrWhiteSpace(s)))
                        sb.Append(s.Trim());
                }
            }
            return Convert.FromBase64String(sb.ToString());
        }

        /// <summary>
        /// Decode a transfer message. Will be replaced with TS4596 encoding.
        /// </summary>
        /// <param name="transfer"></param>
        /// <returns></returns>
        public static TS4590TransferData DecodeTransferMessage(byte[] transfer)
        {
            BERNode root;
            TS4590TransferData coin;

            try
            {
                // A leading '-' marks the armored text form produced by EncodeTransferMessage;
                // anything else is parsed as raw BER bytes. An empty array skips unwrapping and
                // fails in the parser.
                if (0 != transfer.Length && '-' == transfer[0])
                    transfer = TS4590Converter.DecodeBase64(transfer);

                root = BERNode.Parse(transfer);
                coin = new TS4590TransferData();
                {
                    int i = 0;
                    // Element order must match EncodeTransferMessage: nonce, scheme, unit, amount,
                    // coin, then optional extensions. Fewer than five elements fails on indexing.
                    byte[] nonce = root.Nodes[i++].Value;
                    coin.Scheme = root.Nodes[i++].GetUTF8String();
                    coin.Unit = root.Nodes[i++].GetUTF8String();
                    coin.AmountText = root.Nodes[i++].GetUTF8String();
                    coin.Coin = root.Nodes[i++].GetUTF8String();
                    while (i < root.Nodes.Count)
                    {
                        BERNode node = root.Nodes[i++];
                        switch (node.Tag.Number)
                        {
                            case 1: coin.ReferenceText = node.Nodes[0].GetUTF8String(); break;
                            // Any extension other than the reference is rejected rather than
                            // skipped, so a newer sender's message fails here.
                            default: throw new NotSupportedException("E4596-03: transfer extension element " + node.Tag.Number + " was not supported.");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The raw input is hex dumped at 16 bytes per row for the log, then the exception
                // is rethrown unchanged.
                Log.CreateError().WithHeader("E4604-18: transfer message decoding error: " + ex.Message).
                                  WithData(HexDump.Convert(transfer, 16)).
                                  WithExceptionData(ex).Submit();
                throw;
            }

            return coin;
        }
        /// <summary>
        /// Attempt to decode a received transfer message. Will be replaced with TS4596.
        /// </summary>
        /// <param name="transfer"></param>
        /// <returns></returns>
        public static ReceiveDecodeResult TryDecodeReceive(Scheme scheme, byte[] transfer)
        {
            ReceiveDecodeResult result = new ReceiveDecodeResult();
            TS4590TransferData transfer_data = TS4590Converter.DecodeTransferMessage(transfer);

            // Only a transfer of this scheme can be received here: another scheme's transfer (a MibeVia one) also
            // parses, into nonsense, and was taken for one of this scheme.
            result.CanReceive = transfer_data.Scheme == scheme.SchemeURI;
            result.SchemeURI = scheme.SchemeURI;
            result.TransactionAmount = new VoucherAmount();
            result.TransactionAmount.AmountText = transfer_data.AmountText;
            // A missing unit falls back to the scheme's default unit.
            result.TransactionAmount.Unit = transfer_data.Unit ?? scheme.DefaultUnit;
            result.ReferenceText = transfer_data.ReferenceText;

            return result;
        }
    }
}
