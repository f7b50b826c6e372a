using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using MIBEVIA.Converters;
using MIBEVIA.Data;
using MIBEVIA.Data.Abstract;
using MIBEVIA.Data.Credentials;
using MIBEVIA.Messages;
using MIBEVIA.Serialization;
using Serialization.BER;
using Serialization.OBTANOR;

using Xunit;
using Record = MIBEVIA.Data.Abstract.Record;

namespace Security.Tests.MIBEVIA
{
    public class SerializationTests
    {
        static Block SampleBlock() => new Block
        {
            Previous = Enumerable.Range(0, 32).Select(i => (byte)i).ToArray(),
            Sequence = 7,
            Records = new List<Record>
            {
                new TransferRecord
                {
                    Vouchers = new List<Amount> { AmountConverter.Parse("EUR 1.25") },
                    References = new List<ReferenceElement> { new ReferenceElement { TypeID = "urn:mibevia.net:reftext", TextContent = "rent" } },
                },
                new ReceiveRecord { Vouchers = new List<Amount>(), References = new List<ReferenceElement>(), SenderBlock = new byte[] { 9 } },
            },
            Signatures = new List<Signature>
            {
                new Signature { Kind = SignatureKind.Account, Timestamp = new DateTime(2026, 12, 13, 11, 0, 0, 123, DateTimeKind.Utc), SignerPublicKey = new SubjectKeyIdentifierData { KeyIdentifier = new byte[] { 1, 2 } }, AccountSelector = new byte[] { 3 }, VerifyData = new byte[] { 4, 5 } },
            },
        };

        [Fact]
        public void BlockReadsBackFromDer()
        {
            var block = SampleBlock();
            var back = BlockSerializerDER.DeserializeFromArray(BlockSerializerDER.SerializeToArray(block));

            Assert.Equal(block.Previous, back.Previous);
            Assert.Equal(7, back.Sequence);
            var transfer = Assert.IsType<TransferRecord>(back.Records[0]);
            Assert.Equal("EUR", transfer.Vouchers.Single().Unit);
            Assert.Equal((5L, 4L), (transfer.Vouchers[0].Numerator, transfer.Vouchers[0].Denominator));
            Assert.Equal("rent", transfer.References.Single().TextContent);
            Assert.Equal(new byte[] { 9 }, Assert.IsType<ReceiveRecord>(back.Records[1]).SenderBlock);
            var signature = back.Signatures.Single();
            Assert.Equal(block.Signatures[0].Timestamp, signature.Timestamp);
            Assert.Equal(new byte[] { 3 }, signature.AccountSelector);
            Assert.Equal(new byte[] { 1, 2 }, Assert.IsType<SubjectKeyIdentifierData>(signature.SignerPublicKey).KeyIdentifier);
            // Same content, same bytes: the signed hash does not depend on the instance.
            Assert.Equal(BlockSerializerDER.SerializeToArray(block), BlockSerializerDER.SerializeToArray(back));
        }

        [Fact]
        public void TransferAndCoinTokenAreTellApart()
        {
            var transfer = new TransferMessage { BlockIdentifier = new byte[] { 1 }, Vouchers = new List<Amount> { AmountConverter.Parse("CHF 3") }, References = new List<ReferenceElement>(), Coin = new byte[] { 2 } };
            var node = BERNode.Parse(VxDerSerializer.EncodeTransfer(transfer).GetOuterBytes());
            var back = VxDerSerializer.DecodeTransfer(node);
            Assert.Equal(new byte[] { 2 }, back.Coin);
            Assert.Equal(3, back.Vouchers.Single().Numerator);
            Assert.Null(VxDerSerializer.DecodeCoinToken(node));

            var token = BERNode.Parse(VxDerSerializer.EncodeCoinToken(new global::MIBEVIA.Data.Coins.CoinTransferToken { SenderSecret = new byte[] { 5 }, MinterToken = new byte[] { 6 } }).GetOuterBytes());
            Assert.Throws<InvalidDataException>(() => VxDerSerializer.DecodeTransfer(token));
            Assert.Equal(new byte[] { 6 }, VxDerSerializer.DecodeCoinToken(token).MinterToken);
        }

        [Fact]
        public void AmountRules()
        {
            var amount = AmountConverter.Parse("pay EUR 2.50 now");
            Assert.Equal(("EUR", 5L, 2L), (amount.Unit, amount.Numerator, amount.Denominator));
            Assert.Equal("EUR 2.5000", amount.ToAmountString());
            // More than four decimal places is refused rather than rounded.
            Assert.Throws<ArgumentException>(() => AmountConverter.Parse("EUR 0.00001"));
            // The digest changes with any amount, and not with the instance.
            Assert.Equal(new[] { amount }.ComputeDigestOfAmounts(), new[] { amount.Clone() }.ComputeDigestOfAmounts());
            Assert.NotEqual(new[] { amount }.ComputeDigestOfAmounts(), new[] { AmountConverter.Parse("EUR 2.25") }.ComputeDigestOfAmounts());
        }

        [Fact]
        public void ServiceMessageReadsBackThroughTheMessageSerializer()
        {
            var serializer = new MessageSerializer();
            var request = new ValidationRequest { Blocks = new List<Block> { SampleBlock() } };
            var bytes = serializer.SerializeToArray(request);
            var back = Assert.IsType<ValidationRequest>(serializer.DeserializeFromBuffer<object>(bytes));
            var block = back.Blocks.Single();
            Assert.Equal(7, block.Sequence);
            Assert.Equal("EUR", ((TransferRecord)block.Records[0]).Vouchers[0].Unit);
            Assert.Equal(SignatureKind.Account, block.Signatures[0].Kind);

            var error = serializer.DeserializeFromBuffer<object>(serializer.SerializeToArray(new ErrorIndication { ErrorMessage = "E1: failed." }));
            Assert.Equal("E1: failed.", Assert.IsType<ErrorIndication>(error).ErrorMessage);
        }
    }
}
