using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Serialization.BER;
using MIBEVIA.Data;
using MIBEVIA.Data.Abstract;
using MIBEVIA.Data.Coins;
using MIBEVIA.Data.Credentials;
using MIBEVIA.Data.Manifest;
using MIBEVIA.Messages;

namespace MIBEVIA.Serialization
{
    /// <summary>
    /// DER forms of the voucher data:
    /// <code>
    /// Amount        ::= SEQUENCE { unit UTF8String, numerator INTEGER, denominator INTEGER }
    /// Reference     ::= SEQUENCE { typeid UTF8String, text UTF8String }
    /// CoinPayload   ::= SEQUENCE { vouchers SEQUENCE OF Amount, references SEQUENCE OF Reference }
    /// CoinToken     ::= SEQUENCE { sendersecret OCTET STRING, mintertoken OCTET STRING }
    /// Transfer      ::= SEQUENCE { "vx-transfer", blockid [0] OPTIONAL, vouchers, references, coin [1] OPTIONAL }
    /// Block         ::= SEQUENCE { previous [0] OPTIONAL, sequence INTEGER, records SEQUENCE OF Record,
    ///                              signatures [1] SEQUENCE OF Signature OPTIONAL,
    ///                              coins [2] SEQUENCE OF OCTET STRING OPTIONAL }  -- the local transfer coins, not signed
    /// Record        ::= CHOICE { manifest [0], transfer [1], receive [2] }
    /// Signature     ::= SEQUENCE { kind INTEGER, time GeneralizedTime, signer Credential,
    ///                              selector [0] OPTIONAL, verifydata OCTET STRING }
    /// Credential    ::= CHOICE { keyid [0] OCTET STRING, x509 [1] OCTET STRING }
    /// </code>
    /// Decoding refuses any other form with InvalidDataException.
    /// </summary>
    public static class VxDerSerializer
    {
        public const string TransferMarker = "vx-transfer";

        #region Amounts and references
        public static BERNode EncodeAmount(Amount amount) => BERNode.CreateSequence(
            BERNode.CreateUTF8String(amount.Unit),
            BERNode.CreateSignedInteger(amount.Numerator),
            BERNode.CreateSignedInteger(amount.Denominator));

        public static Amount DecodeAmount(BERNode node)
        {
            Expect(node, 3);
            return new Amount { Unit = node.Nodes[0].GetUTF8String(), Numerator = node.Nodes[1].GetInt64(), Denominator = node.Nodes[2].GetInt64() };
        }

        public static BERNode EncodeAmounts(IEnumerable<Amount> amounts) => BERNode.CreateSequence((amounts ?? Enumerable.Empty<Amount>()).Select(EncodeAmount).ToArray());

        public static List<Amount> DecodeAmounts(BERNode node) => node.Nodes.Select(DecodeAmount).ToList();

        private static BERNode EncodeReferences(IEnumerable<ReferenceElement> references) => BERNode.CreateSequence((references ?? Enumerable.Empty<ReferenceElement>())
            .Select(r => BERNode.CreateSequence(BERNode.CreateUTF8String(r.TypeID), BERNode.CreateUTF8String(r.TextContent))).ToArray());

        private static List<ReferenceElement> DecodeReferences(BERNode node) => node.Nodes.Select(r =>
        {
            Expect(r, 2);
            return new ReferenceElement { TypeID = r.Nodes[0].GetUTF8String(), TextContent = r.Nodes[1].GetUTF8String() };
        }).ToList();
        #endregion

        #region Coins and transfers
        public static BERNode EncodeCoinPayload(CoinPayload payload) => BERNode.CreateSequence(EncodeAmounts(payload.Vouchers), EncodeReferences(payload.References));

        public static CoinPayload DecodeCoinPayload(BERNode node)
        {
            Expect(node, 2);
            return new CoinPayload { Vouchers = DecodeAmounts(node.Nodes[0]), References = DecodeReferences(node.Nodes[1]) };
        }

        public static BERNode EncodeCoinToken(CoinTransferToken token) => BERNode.CreateSequence(
            BERNode.CreateOctetString(token.SenderSecret),
            BERNode.CreateOctetString(token.MinterToken));

        /// <summary>
        /// Null when the node is not a coin token.
        /// </summary>
        public static CoinTransferToken DecodeCoinToken(BERNode node)
        {
            if (node.Nodes.Count != 2 || node.Nodes.Any(n => n.Tag != UniversalTags.OCTET_STRING)) return null;
            return new CoinTransferToken { SenderSecret = node.Nodes[0].Value, MinterToken = node.Nodes[1].Value };
        }

        public static BERNode EncodeTransfer(TransferMessage transfer)
        {
            var node = BERNode.CreateSequence(BERNode.CreateUTF8String(TransferMarker));
            if (transfer.BlockIdentifier != null) node.Nodes.Add(BERNode.CreateContextSpecificValue(0, transfer.BlockIdentifier));
            node.Nodes.Add(EncodeAmounts(transfer.Vouchers));
            node.Nodes.Add(EncodeReferences(transfer.References));
            if (transfer.Coin != null) node.Nodes.Add(BERNode.CreateContextSpecificValue(1, transfer.Coin));
            return node;
        }

        public static TransferMessage DecodeTransfer(BERNode node)
        {
            if (node.Nodes.Count < 3 || node.Nodes[0].Tag != UniversalTags.UTF8String || node.Nodes[0].GetUTF8String() != TransferMarker)
            {
                throw new InvalidDataException("E5090-10: DER content is not a transfer.");
            }
            var result = new TransferMessage();
            var rest = new Queue<BERNode>(node.Nodes.Skip(1));
            if (IsContext(rest.Peek(), 0)) result.BlockIdentifier = rest.Dequeue().Value;
            result.Vouchers = DecodeAmounts(rest.Dequeue());
            result.References = DecodeReferences(rest.Dequeue());
            if (0 < rest.Count && IsContext(rest.Peek(), 1)) result.Coin = rest.Dequeue().Value;
            return result;
        }
        #endregion

        #region Blocks
        public static BERNode EncodeBlock(Block block)
        {
            var node = BERNode.CreateSequence();
            if (block.Previous != null) node.Nodes.Add(BERNode.CreateContextSpecificValue(0, block.Previous));
            node.Nodes.Add(BERNode.CreateSignedInteger(block.Sequence));
            node.Nodes.Add(BERNode.CreateSequence((block.Records ?? new List<Record>()).Select(EncodeRecord).ToArray()));
            if (block.Signatures != null) node.Nodes.Add(BERNode.CreateContextSpecific(1, block.Signatures.Select(EncodeSignature).ToArray()));
            var coins = (block.Attributes ?? new List<object>()).OfType<TransferCoin>().Select(c => BERNode.CreateOctetString(c.Coin)).ToArray();
            if (0 < coins.Length) node.Nodes.Add(BERNode.CreateContextSpecific(2, coins));
            return node;
        }

        public static Block DecodeBlock(BERNode node)
        {
            var rest = new Queue<BERNode>(node.Nodes);
            var block = new Block();
            if (0 < rest.Count && IsContext(rest.Peek(), 0)) block.Previous = rest.Dequeue().Value;
            if (rest.Count < 2) throw new InvalidDataException("E5090-11: DER block was not complete.");
            block.Sequence = rest.Dequeue().GetInt64();
            block.Records = rest.Dequeue().Nodes.Select(DecodeRecord).ToList();
            if (0 < rest.Count && IsContext(rest.Peek(), 1)) block.Signatures = rest.Dequeue().Nodes.Select(DecodeSignature).ToList();
            if (0 < rest.Count && IsContext(rest.Peek(), 2)) block.Attributes = rest.Dequeue().Nodes.Select(n => (object)new TransferCoin { Coin = n.Value }).ToList();
            if (0 < rest.Count) throw new InvalidDataException("E5090-12: DER block has unknown elements.");
            return block;
        }

        private static BERNode EncodeRecord(Record record)
        {
            switch (record)
            {
                case ManifestRecord manifest:
                    var m = BERNode.CreateContextSpecific(0, EncodeCredential(manifest.PublicKey), BERNode.CreateOctetString(manifest.AccountSelector),
                        BERNode.CreateSequence((manifest.ManifestItems ?? new List<ManifestItem>()).Select(EncodeManifestItem).ToArray()));
                    return m;
                case ReceiveRecord receive:
                    return BERNode.CreateContextSpecific(2, EncodeAmounts(receive.Vouchers), EncodeReferences(receive.References), BERNode.CreateOctetString(receive.SenderBlock));
                case TransferRecord transfer:
                    return BERNode.CreateContextSpecific(1, EncodeAmounts(transfer.Vouchers), EncodeReferences(transfer.References));
                default:
                    throw new NotSupportedException("E5090-13: record [" + record + "] has no DER form.");
            }
        }

        private static Record DecodeRecord(BERNode node)
        {
            if (IsContext(node, 0) && node.Nodes.Count == 3)
            {
                return new ManifestRecord { PublicKey = DecodeCredential(node.Nodes[0]), AccountSelector = node.Nodes[1].Value, ManifestItems = node.Nodes[2].Nodes.Select(DecodeManifestItem).ToList() };
            }
            if (IsContext(node, 1) && node.Nodes.Count == 2)
            {
                return new TransferRecord { Vouchers = DecodeAmounts(node.Nodes[0]), References = DecodeReferences(node.Nodes[1]) };
            }
            if (IsContext(node, 2) && node.Nodes.Count == 3)
            {
                return new ReceiveRecord { Vouchers = DecodeAmounts(node.Nodes[0]), References = DecodeReferences(node.Nodes[1]), SenderBlock = node.Nodes[2].Value };
            }
            throw new InvalidDataException("E5090-14: DER record was not known.");
        }

        private static BERNode EncodeManifestItem(ManifestItem item)
        {
            switch (item)
            {
                case BailmentDeclaration bailment:
                    return BERNode.CreateContextSpecific(0, BERNode.CreateUTF8String(bailment.AccountNumber), BERNode.CreateUTF8String(bailment.AccountOwnerName), BERNode.CreateUTF8String(bailment.Institute));
                default:
                    throw new NotSupportedException("E5090-15: manifest item [" + item + "] has no DER form.");
            }
        }

        private static ManifestItem DecodeManifestItem(BERNode node)
        {
            if (IsContext(node, 0) && node.Nodes.Count == 3)
            {
                return new BailmentDeclaration { AccountNumber = node.Nodes[0].GetUTF8String(), AccountOwnerName = node.Nodes[1].GetUTF8String(), Institute = node.Nodes[2].GetUTF8String() };
            }
            throw new InvalidDataException("E5090-16: DER manifest item was not known.");
        }

        public static BERNode EncodeSignature(Signature signature)
        {
            var node = BERNode.CreateSequence(
                BERNode.CreateSignedInteger((int)signature.Kind),
                BERNode.CreateGeneralizedTime(signature.Timestamp),
                EncodeCredential(signature.SignerPublicKey));
            if (signature.AccountSelector != null) node.Nodes.Add(BERNode.CreateContextSpecificValue(0, signature.AccountSelector));
            node.Nodes.Add(BERNode.CreateOctetString(signature.VerifyData));
            return node;
        }

        public static Signature DecodeSignature(BERNode node)
        {
            if (node.Nodes.Count < 4) throw new InvalidDataException("E5090-17: DER signature was not complete.");
            var signature = new Signature
            {
                Kind = (SignatureKind)node.Nodes[0].GetInt32(),
                Timestamp = node.Nodes[1].GetGeneralizedTime(),
                SignerPublicKey = DecodeCredential(node.Nodes[2]),
            };
            if (node.Nodes.Count == 5) signature.AccountSelector = node.Nodes[3].Value;
            signature.VerifyData = node.Nodes[node.Nodes.Count - 1].Value;
            return signature;
        }

        private static BERNode EncodeCredential(CredentialData credential)
        {
            switch (credential)
            {
                case SubjectKeyIdentifierData keyid:
                    return BERNode.CreateContextSpecificValue(0, keyid.KeyIdentifier);
                case X509CredentialData x509:
                    return BERNode.CreateContextSpecificValue(1, x509.Content);
                default:
                    throw new NotSupportedException("E5090-18: credential [" + credential + "] has no DER form.");
            }
        }

        private static CredentialData DecodeCredential(BERNode node)
        {
            if (IsContext(node, 0)) return new SubjectKeyIdentifierData { KeyIdentifier = node.Value };
            if (IsContext(node, 1)) return new X509CredentialData { Content = node.Value };
            throw new InvalidDataException("E5090-19: DER credential was not known.");
        }
        #endregion

        private static bool IsContext(BERNode node, int number) => node.Tag.Class == TagClass.CONTEXT && node.Tag.Number == number;

        private static void Expect(BERNode node, int count)
        {
            if (node.Nodes.Count != count) throw new InvalidDataException("E5090-20: DER element [" + node.Tag + "] expected " + count + " elements.");
        }
    }
}
