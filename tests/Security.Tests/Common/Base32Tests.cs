using System;

using Common;

using Xunit;

namespace Security.Tests.Common
{
    public class Base32Tests
    {
        [Theory]
        [InlineData(new byte[] { 0xFF }, "74")]
        [InlineData(new byte[] { 0x66, 0x6F, 0x6F, 0x62, 0x61 }, "MZXW6YTB")]
        [InlineData(new byte[] { 0x66, 0x6F, 0x6F, 0x62, 0x61, 0x72 }, "MZXW6YTBOI")]
        public void BytesAreWrittenWithoutPaddingAndReadBack(byte[] bytes, string text)
        {
            Assert.Equal(text, bytes.ToBase32());
            Assert.Equal(bytes, Base32Encoding.GetBytes(text));
        }

        [Fact]
        public void LowercaseAndPaddingAreRejected()
        {
            Assert.False(Base32Encoding.TryGetBytes("mzxw6ytb", out _));
            Assert.Throws<global::Common.Exceptions.Base32EncodingException>(() => Base32Encoding.GetBytes("MZ======"));
        }

        [Fact]
        public void DigestShortFormsAreTheStartOfTheBase32Text()
        {
            var digest = "abc".ToSHA256();
            var text = digest.ToBase32();
            Assert.Equal(text.Substring(0, 20), DigestFormatter.To20String(digest));
            Assert.Equal(text.Substring(0, 7), digest.To7String());
            Assert.Equal(DigestFormatter.To20String(digest), text.To20String());
            Assert.Equal("74", new byte[] { 0xFF }.To7String());
            Assert.Null(DigestFormatter.To20String((byte[])null));
        }
    }
}
