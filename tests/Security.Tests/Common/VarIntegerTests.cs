using System;
using System.IO;

using Common;

using Xunit;

namespace Security.Tests.Common
{
    public class VarIntegerTests
    {
        [Theory]
        [InlineData(0L, 1)]
        [InlineData(-1L, 1)]
        [InlineData(63L, 1)]
        [InlineData(-64L, 1)]
        [InlineData(64L, 2)]
        [InlineData(int.MaxValue, 5)]
        [InlineData(int.MinValue, 5)]
        [InlineData(long.MaxValue, 10)]
        [InlineData(long.MinValue, 10)]
        public void IntegersAreReadBackAsWritten(long value, int length)
        {
            var s = new MemoryStream();
            s.WriteVarInteger(value);
            Assert.Equal(length, s.Length);

            s.Position = 0;
            Assert.Equal(value, s.ReadVarInteger());
            Assert.Equal(s.Length, s.Position);
        }

        [Fact]
        public void BuffersAndStringsFollowTheirLength()
        {
            var s = new MemoryStream();
            s.WriteVarBuffer(new byte[] { 1, 2, 3 });
            s.WriteString("Grüße");
            s.WriteString(null);
            s.WriteString("");
            s.WriteVarInteger(-7);

            s.Position = 0;
            Assert.Equal(new byte[] { 1, 2, 3 }, s.ReadVarBuffer());
            Assert.Equal("Grüße", s.ReadString());
            Assert.Null(s.ReadString());
            Assert.Equal("", s.ReadString());
            Assert.Equal(-7, s.ReadVarInt32());
        }

        [Fact]
        public void ATruncatedStreamThrows()
        {
            var s = new MemoryStream();
            s.WriteVarBuffer(new byte[10]);
            s.WriteVarInteger(long.MaxValue);

            Assert.Throws<EndOfStreamException>(() => new MemoryStream(s.ToArray(), 0, 5).ReadVarBuffer());
            Assert.Throws<EndOfStreamException>(() => new MemoryStream(s.ToArray(), 11, 4).ReadVarInteger());
        }

        [Fact]
        public void TheSerializationWriterAndTheStreamShareTheFormat()
        {
            var s = new MemoryStream();
            using (var w = new BinaryWriter(s, System.Text.Encoding.UTF8, true))
            {
                var buffer = new byte[12];
                w.Write(buffer, 0, IntegerEncoding.Encode(-300, buffer));
            }
            s.Position = 0;
            Assert.Equal(-300, s.ReadVarInteger());
        }
    }
}
