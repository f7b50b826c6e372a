using System.IO;

using Security.Interfaces.Catalogs;
using Security.Interfaces.KeyStores;
using Security.Serialization;
using Serialization.BER;

using Xunit;

namespace Security.Tests.Serialization
{
    public class KeyStoreRecordTests
    {
        [Fact]
        public void CatalogRecordIsWrittenAndReadBack()
        {
            var record = new CatalogKeyRecord
            {
                KeyID = new byte[] { 1 }, PrivateKey = new byte[] { 2, 3 },
                Labels = new[] { "device", "static" }, Qualifiers = new[] { "q" },
                Attributes = new[] { new CatalogAttribute { Kind = (int)KeyAttribute.Certificate, Value = new byte[] { 9 } } },
            };
            var writer = new BERWriter();
            new CatalogRecordSerializer().Serialize(record, writer);

            var reader = new BERReader(writer.DocumentNode.GetOuterBytes());
            reader.ReadStartSequence();
            var read = new CatalogRecordSerializer().Deserialize(reader);

            Assert.Equal(new byte[] { 2, 3 }, read.PrivateKey);
            Assert.Null(read.PublicKey);
            Assert.Equal(new[] { "device", "static" }, read.Labels);
            Assert.Equal(new[] { "q" }, read.Qualifiers);
            Assert.Equal((int)KeyAttribute.Certificate, read.Attributes[0].Kind);
            Assert.Equal(new byte[] { 9 }, read.Attributes[0].Value);
        }

        [Fact]
        public void KeyStoreServiceMessageRoundTrips()
        {
            var request = new ServiceRequest { InterfaceType = typeof(IKeyStoreLoad), MethodName = "Export", Handle = null };
            request.Set(new Key { ID = new byte[] { 7 }, HasPrivate = true, RawData = new byte[] { 8 } });
            request.Set(new KeyInfo { Key = new Key { ID = new byte[] { 5 }, RawData = new byte[0] }, IsTrusted = true, Labels = new[] { "a", "b" } });
            request.Set(true);
            request.Set(KeyAttribute.Certificate);
            request.Set(null);
            request.Set(new object[] { "x", 3L });

            var stream = new MemoryStream();
            new ServiceMessageSerializer().Serialize(request, stream);
            stream.Position = 0;
            var read = Assert.IsType<ServiceRequest>(new ServiceMessageSerializer().Deserialize(stream));

            Assert.Equal((typeof(IKeyStoreLoad), "Export", ""), (read.InterfaceType, read.MethodName, read.Handle));
            var key = read.Get<Key>();
            Assert.Equal((true, (byte)7, (byte)8), (key.HasPrivate, key.ID[0], key.RawData[0]));
            var info = read.Get<KeyInfo>();
            Assert.Equal((true, false), (info.IsTrusted, info.AllowExport));
            Assert.Equal(new[] { "a", "b" }, info.Labels);
            Assert.True(read.Get<bool>());
            Assert.Equal(KeyAttribute.Certificate, read.Get<KeyAttribute>());
            Assert.Null(read.Get<string>());
            Assert.Equal(new object[] { "x", 3L }, read.Get<System.Collections.Generic.List<object>>());
        }
    }
}
