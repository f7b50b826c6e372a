using System.Linq;

using Security.ECAP;
using Security.ECAP.Elements;
using Security.ECAP.Messages;
using Security.Methods.Symmetric;

using Xunit;

namespace Security.Tests.Serialization
{
    public class ECAPSerializationTests
    {
        [Fact]
        public void RequestWithNestedElementsRoundTrips()
        {
            var inner = new ElementCollection();
            inner.Elements.Add(new SequenceElement { Number = 300 });
            inner.Elements.Add(new AesGcmProtectionMethod());

            var request = new Request();
            request.Elements.Add(new ClientEphemeralElement { RawData = new byte[] { 4, 1, 2 } });
            request.Elements.Add(new ProtectedElement { EncipheredContent = new byte[] { 0xEE } });
            request.Elements.Add(inner);

            var serializer = new ECAPMessageBERSerializer();
            var bytes = serializer.Serialize(request);
            var read = Assert.IsType<Request>(serializer.Deserialize(bytes));

            Assert.Equal(new byte[] { 4, 1, 2 }, Assert.IsType<ClientEphemeralElement>(read.Elements[0]).RawData);
            var protectedelement = Assert.IsType<ProtectedElement>(read.Elements[1]);
            Assert.Equal("UBU", protectedelement.Method);
            var collection = Assert.IsType<ElementCollection>(read.Elements[2]);
            Assert.Equal(300, Assert.IsType<SequenceElement>(collection.Elements[0]).Number);
            Assert.IsType<AesGcmProtectionMethod>(collection.Elements[1]);
            Assert.Equal(bytes, new ECAPBERSerializer().Serialize(read));
        }
    }
}
