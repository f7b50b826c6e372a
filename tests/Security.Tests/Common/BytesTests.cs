using System;

using Common;

using Xunit;

namespace Security.Tests.Common
{
    public class BytesTests
    {
        [Fact]
        public void HexReadsBackInEitherCase()
        {
            var bytes = new byte[] { 0x00, 0xAB, 0x7F };
            Assert.Equal("00AB7F", bytes.ToHex());
            Assert.Equal("AB7F", bytes.ToHex(1, int.MaxValue));
            Assert.Equal(bytes, HexEncoding.GetBytes("00ab7F"));
            Assert.Throws<FormatException>(() => HexEncoding.GetBytes("0G"));
            Assert.Throws<FormatException>(() => HexEncoding.GetBytes("ABC"));
        }

        [Fact]
        public void DigestsOfStringsAreOfTheirUtf8Bytes()
        {
            Assert.Equal("BA7816BF8F01CFEA414140DE5DAE2223B00361A396177A9CB410FF61F20015AD", "abc".ToSHA256().ToHex());
            Assert.Equal("A9993E364706816ABA3E25717850C26C9CD0D89D", "abc".ToSHA1().ToHex());
        }

        [Fact]
        public void XorExtractAndCloneWorkOnCopiesOrInPlace()
        {
            var a = new byte[] { 1, 2, 3, 4 };
            var b = a.CloneBuffer();
            b.Xor(new byte[] { 1, 1, 1, 1 });
            Assert.Equal(new byte[] { 0, 3, 2, 5 }, b);
            Assert.Equal(new byte[] { 2, 3 }, a.Extract(1, 2));
            Assert.Throws<ArgumentException>(() => a.Xor(new byte[3]));
        }

        [Fact]
        public void HexDumpShowsOffsetBytesAndText()
        {
            var dump = HexDump.Convert(new byte[] { 0x41, 0x00, 0x42 }, 2);
            Assert.Equal("00000000  41 00  A.\n00000002  42     B\n", dump);
            Assert.Equal("(null)", HexDump.Convert((byte[])null));
        }

        [Fact]
        public void RationalNumbersStayReduced()
        {
            var sum = new RationalNumber(1, 6).Add(new RationalNumber(1, 3));
            Assert.Equal("1/2", sum.ToString());
            Assert.Equal(new RationalNumber(-2, -4), sum);
            Assert.True(sum.Multiply(-1) < 0);
            Assert.True(new RationalNumber(2, 4) <= sum);
        }
    }
}
