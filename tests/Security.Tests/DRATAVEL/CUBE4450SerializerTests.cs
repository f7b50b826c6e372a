using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using DRATAVEL;
using DRATAVEL.Data;
using DRATAVEL.Serialization;

using Serialization.OBTANOR;

using Xunit;

namespace Security.Tests.DRATAVEL
{
    public class CUBE4450SerializerTests
    {
        static byte[] Key(byte b) => Enumerable.Repeat(b, 32).ToArray();

        public static IEnumerable<object[]> Messages()
        {
            yield return new object[] { new AttachRequest
            {
                AnchorKey = Key(1),
                Parameters = new List<AttachParameters>
                {
                    new AttachParameters
                    {
                        ActionCode = AttachAction.WriteSigned, ContentKey = Key(2), ContentType = "text/plain", Index = "i1",
                        Signature = new AttachmentSignature { Method = SignatureMethod.Extended, UserName = "u", KeyIdentifier = "K", VerifyData = new byte[] { 9, 8 } },
                        AccessControl = new AttachmentAccessControl(),
                    },
                },
            } };
            yield return new object[] { new AttachResponse { AnchorKey = Key(1) }.WithResult(new AttachResult { Disposition = AttachDisposition.Inserted, ContentKey = Key(3), ErrorCode = ErrorStatusCode.BadSignature }) };
            yield return new object[] { new QueryRequest(Key(4)).WithParameters(new QueryParameters { Direction = QueryDirection.Backward, ContentType = "x/y" }) };
            yield return new object[] { new QueryResponse { AnchorKey = Key(4) } };
            yield return new object[] { new StatusRequest() };
            yield return new object[] { new StatusResponse { UPN = "host", Items = new List<object> { new RepositoryStatus { Location = "http://127.0.0.1/", Owner = "o" }, new ErrorIndication { ErrorMessage = "E1", StatusCode = ErrorStatusCode.ApplicationError } } } };
            yield return new object[] { new RetentionRequest { Action = RetentionAction.Unretain }.WithAffected(Key(5)).WithParameter(new RetentionParameters { PolicyName = "o:g", ActionCode = RetentionAction.Retain }) };
            yield return new object[] { new RetentionResponse() };
            yield return new object[] { new ManifestRequest { ContentType = "cube/people-4981", Action = "register", Content = new byte[] { 1, 2, 3 } } };
            yield return new object[] { new ManifestResponse() };
            yield return new object[] { new SubscribeRequest() };
            yield return new object[] { new SubscribeResponse() };
            yield return new object[] { new ControlRequest() };
            yield return new object[] { new QuotaRequest { Action = QuotaAction.VoucherPush, VoucherCode = "V" } };
            yield return new object[] { new PullParameters() };
            yield return new object[] { new PushRequest() };
            yield return new object[] { new HeadParameters { ContentKey = Key(6) } };
            yield return new object[] { new PublisherRequest() };
        }

        [Theory]
        [MemberData(nameof(Messages))]
        public void EachMessageIsReadBackAsWritten(object message)
        {
            ICUBEBinarySerializer s = DRATAVELFactory.GetSerializer();

            var bytes = s.SerializeToArray(message);
            var back = s.DeserializeFromBuffer<object>(bytes);

            Assert.IsType(message.GetType(), back);
            Assert.Equal(bytes, s.SerializeToArray(back));
        }

        [Fact]
        public void FieldsAndEnumsSurviveTheRoundTrip()
        {
            var s = CUBE4450Serializer.Instance;
            var q = new AttachRequest { AnchorKey = Key(7), Parameters = new List<AttachParameters> { new AttachParameters { ActionCode = AttachAction.Detach, ContentKey = Key(8), ContentType = "a/b", Index = "x" } } };

            var back = s.DeserializeFromBuffer<AttachRequest>(s.SerializeToArray(q));

            Assert.Equal(Key(7), back.AnchorKey);
            Assert.Equal(AttachAction.Detach, back.Parameters.Single().ActionCode);
            Assert.Equal("a/b", back.Parameters.Single().ContentType);
        }

        [Fact]
        public void UnknownInputIsRefused()
        {
            var s = CUBE4450Serializer.Instance;

            Assert.ThrowsAny<Exception>(() => s.DeserializeFromBuffer<object>(new byte[] { 0xEE, 0x7F, 0x01, 0x02 }));
            Assert.ThrowsAny<Exception>(() => s.SerializeToArray(new Uri("http://127.0.0.1/")));
        }

        [Fact]
        public void StreamKeySetsAreWholeKeysOnly()
        {
            var set = new StreamKeySet { StreamKeys = new List<byte[]> { Key(1), Key(2) } };
            var ms = new MemoryStream();
            StreamKeySetSerializer.Serialize(set, ms);

            ms.Position = 0;
            Assert.Equal(new[] { Key(1), Key(2) }, StreamKeySetSerializer.Deserialize(ms).StreamKeys);
            Assert.ThrowsAny<Exception>(() => StreamKeySetSerializer.Deserialize(new MemoryStream(new byte[40])));
        }
    }
}
