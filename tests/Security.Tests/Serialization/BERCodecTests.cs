using System;
using System.IO;
using System.Linq;

using Serialization.BER;

using Xunit;

namespace Security.Tests.Serialization
{
    public class BERCodecTests
    {
        static byte[] Hex(string hex) => Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();

        /// <summary>
        /// The RFC 5915 private key shape, written the way Rfc5915Encoding writes it.
        /// </summary>
        static byte[] WriteEcPrivateKey(Stream stream = null)
        {
            var writer = stream == null ? new BERWriter() : new BERWriter(stream);
            writer.WriteStartSequence();
            writer.WriteInteger(1);
            writer.WriteOctetString(new byte[] { 1, 2 });
            writer.WriteNode(BERNode.CreateContextSpecific(0, BERNode.CreateObjectIdentifier("1.2.840.10045.3.1.7")));
            writer.WriteNode(BERNode.CreateContextSpecific(1, BERNode.CreateBitString(new byte[] { 4 })));
            writer.WriteEndElement();
            return writer.DocumentNode.GetOuterBytes();
        }

        [Fact]
        public void WritesExactDerAndReadsItBackElementByElement()
        {
            var stream = new MemoryStream();
            var der = WriteEcPrivateKey(stream);
            Assert.Equal(Hex("3019" + "020101" + "04020102" + "A00A06082A8648CE3D030107" + "A10403020004"), der);
            Assert.Equal(der, stream.ToArray());

            var reader = new BERReader(new MemoryStream(der));
            reader.ReadStartSequence();
            Assert.Equal(1, reader.ReadInt32());
            Assert.Equal(new byte[] { 1, 2 }, reader.ReadOctetString());
            Assert.Equal(new Tag(TagClass.CONTEXT, true, 0), reader.Read());
            Assert.Equal("1.2.840.10045.3.1.7", reader.ReadObjectIdentifier().ToString());
            reader.ReadEndElement();
            Assert.Equal(new Tag(TagClass.CONTEXT, true, 1), reader.Read());
            reader.Skip();
            Assert.True(reader.Read().IsEndTag);
            Assert.True(reader.Read().IsEndTag);

            var node = BERNode.Parse(der);
            Assert.Equal(new byte[] { 4 }, node.Nodes[3].Nodes[0].GetBitString());
            Assert.Equal(der, node.GetOuterBytes());
            Assert.Contains("1.2.840.10045.3.1.7", node.ToPrettyString());
        }

        [Theory]
        [InlineData(0L, "020100")]
        [InlineData(127L, "02017F")]
        [InlineData(128L, "02020080")]
        [InlineData(256L, "02020100")]
        [InlineData(-1L, "0201FF")]
        [InlineData(-128L, "020180")]
        [InlineData(-129L, "0202FF7F")]
        [InlineData(long.MinValue, "02088000000000000000")]
        public void IntegersAreMinimalTwosComplement(long value, string der)
        {
            var bytes = BERNode.CreateSignedInteger(value).GetOuterBytes();
            Assert.Equal(Hex(der), bytes);
            Assert.Equal(value, BERNode.Parse(bytes).GetInt64());
        }

        [Fact]
        public void UnsignedMagnitudesGetASignOctetThatReadingDrops()
        {
            var node = BERNode.CreateUnsignedInteger(new byte[] { 0, 0x80, 0x01 });
            Assert.Equal(Hex("0203008001"), node.GetOuterBytes());
            Assert.Equal(new byte[] { 0x80, 0x01 }, BERNode.Parse(node.GetOuterBytes()).GetUnsignedInteger());
        }

        [Fact]
        public void TagClassesHighTagNumbersAndLongLengthsRoundTrip()
        {
            var root = new BERNode(new Tag(TagClass.APPLICATION, true, 12));
            root.Nodes.Add(BERNode.CreateOctetString(new byte[200], new Tag(TagClass.PRIVATE, false, 1)));
            root.Nodes.Add(BERNode.CreateContextSpecificValue(200, new byte[300]));
            root.Nodes.Add(BERNode.CreateContextSpecific(31, BERNode.CreateUTF8String("\u00e9t\u00e9")));

            var der = root.GetOuterBytes();
            Assert.Equal(Hex("6C820207" + "C181C8"), der.Take(7).ToArray());
            Assert.Equal(Hex("9F814882012C"), der.Skip(7 + 200).Take(6).ToArray());
            Assert.Equal(Hex("BF1F070C05C3A974C3A9"), der.Skip(7 + 200 + 6 + 300).ToArray());

            var parsed = BERNode.Parse(der);
            Assert.Equal(TagClass.APPLICATION, parsed.Tag.Class);
            Assert.Equal(new GenericTag(TagClass.PRIVATE, false, 1), (GenericTag)parsed.Nodes[0].Tag);
            Assert.Equal(200, parsed.Nodes[1].Tag.Number);
            Assert.Equal(300, parsed.Nodes[1].Value.Length);
            Assert.Equal("\u00e9t\u00e9", parsed.Nodes[2].Nodes[0].GetUTF8String());
            Assert.Equal(der, parsed.GetOuterBytes());
        }

        [Fact]
        public void ObjectIdentifiersAndTimesEncodeAsDer()
        {
            var oid = ObjectIdentifier.Parse("2 999 3");
            Assert.Equal(Hex("0603883703"), BERNode.CreateObjectIdentifier(oid).GetOuterBytes());
            Assert.Equal(oid, new ObjectIdentifier(Hex("883703")));
            Assert.Equal(0, ObjectIdentifier.Parse("1.2.840.113549.1.1.1").CompareTo("1 2 840 113549 1 1 1"));

            var time = new DateTime(2025, 1, 2, 3, 4, 5, 250, DateTimeKind.Utc);
            Assert.Equal("250102030405Z", System.Text.Encoding.ASCII.GetString(BERNode.CreateUTCTime(time).Value));
            var generalized = BERNode.CreateGeneralizedTime(time);
            Assert.Equal("20250102030405.25Z", System.Text.Encoding.ASCII.GetString(generalized.Value));
            Assert.Equal(time, BERNode.Parse(generalized.GetOuterBytes()).GetGeneralizedTime());
        }

        [Fact]
        public void IndefiniteLengthIsReadAndWrittenBackDefinite()
        {
            var parsed = BERNode.Parse(Hex("3080020105040100" + "0000"));
            Assert.Equal(5, parsed.Nodes[0].GetInt32());
            Assert.Equal(Hex("3006020105040100"), parsed.GetOuterBytes());
        }

        [Fact]
        public void TruncatedOrTrailingInputIsRefused()
        {
            var der = WriteEcPrivateKey();
            for (int length = 0; length < der.Length; ++length)
            {
                var cut = der.Take(length).ToArray();
                Assert.Throws<BERException>(() => BERNode.Parse(cut));
                Assert.Throws<BERException>(() => { var r = new BERReader(new MemoryStream(cut)); r.ReadStartSequence(); while (!r.Read().IsEndTag) { } });
            }
            Assert.Throws<BERException>(() => BERNode.Parse(der.Concat(new byte[] { 0 }).ToArray()));
            Assert.Throws<BERException>(() => BERNode.Parse(Hex("3080020105")));
        }

        [Fact]
        public void EcKeysEncodeAsRfc5480AndRfc5915AndDecodeBack()
        {
            var point = Enumerable.Range(0, 65).Select(i => (byte)(i == 0 ? 4 : i)).ToArray();
            var spki = global::Security.Serialization.Rfc5480Encoding.EncodePublicKey("1.2.840.10045.3.1.7", point);
            Assert.Equal(Hex("3059301306072A8648CE3D020106082A8648CE3D030107034200"), spki.Take(26).ToArray());
            Assert.Equal(point, spki.Skip(26).ToArray());

            var privatekey = Enumerable.Repeat((byte)0xA5, 32).ToArray();
            var domain = ObjectIdentifier.Parse("1.2.840.10045.3.1.7");
            var encoded = global::Security.Serialization.Rfc5915Encoding.EncodePrivateKey(domain, privatekey, point);
            Assert.Equal(privatekey, global::Security.Serialization.Rfc5915Encoding.DecodePrivateKey(encoded, out var decoded));
            Assert.Equal(domain, decoded);

            Assert.Throws<global::Security.Exceptions.KeyStoreFormatException>(
                () => global::Security.Serialization.Rfc5915Encoding.DecodePrivateKey(encoded.Take(40).ToArray(), out _));
        }

        /// <summary>
        /// A self-signed P-256 certificate (CN=test.example, O=Example) made by openssl.
        /// </summary>
        const string Certificate = "MIIB0TCCAXagAwIBAgIUcDZ0mETLgVUJzuaDvRFYcJvaHkYwCgYIKoZIzj0EAwIwKTEVMBMGA1UEAwwMdGVzdC5leGFtcGxlMRAwDgYDVQQKDAdFeGFtcGxlMB4XDTI2MTIxMzExMzQ0MFoXDTM2MTIxMDExMzQ0MFowKTEVMBMGA1UEAwwMdGVzdC5leGFtcGxlMRAwDgYDVQQKDAdFeGFtcGxlMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAErFeZ6Usay+5nbG8oF1BTGq4Rnrm/dlGfi3P39DoOBqnCmh1hui8GFdHSao3r1x6fFZ743Vjo4kV+X0iD6cRu8qN8MHowHQYDVR0OBBYEFBTGaA07hzzRk6VnEm2aqQigDZ0CMB8GA1UdIwQYMBaAFBTGaA07hzzRk6VnEm2aqQigDZ0CMA8GA1UdEwEB/wQFMAMBAf8wJwYDVR0RBCAwHoIMdGVzdC5leGFtcGxlgQ5hQHRlc3QuZXhhbXBsZTAKBggqhkjOPQQDAgNJADBGAiEAu3wbbXTMOStG/pHsTfWEUgDeTLZlrPQtusFn4lBpSG8CIQCSQTSatDjXFolTRdJahWtkY/3WYzjXqx304wI6jJWx3w==";

        [Fact]
        public void AnX509CertificateParsesAndReencodesByteForByte()
        {
            var der = Convert.FromBase64String(Certificate);
            var certificate = BERNode.Parse(der);
            Assert.Equal(der, certificate.GetOuterBytes());

            var tbs = certificate.Nodes[0];
            Assert.Equal(der.Skip(4).Take(tbs.GetOuterBytes().Length).ToArray(), tbs.GetOuterBytes());
            Assert.Equal("test.example", new global::Security.X500.DistinguishedName(tbs.Nodes[5]).GetFirstOccurenceOf("CN"));
            Assert.Equal(new System.Security.Cryptography.X509Certificates.X509Certificate2(der).NotBefore.ToUniversalTime(), tbs.Nodes[4].Nodes[0].GetUTCTime());
            Assert.Equal("1.2.840.10045.2.1", tbs.Nodes[6].Nodes[0].Nodes[0].GetObjectIdentifier().ToString());
        }
    }
}
