using System;

using Common;

using Xunit;

namespace Security.Tests.Common
{
    public class DateTimeEncodingTests
    {
        private static readonly DateTime Time = new DateTime(2023, 12, 13, 10, 36, 50, DateTimeKind.Utc).AddTicks(1234567);

        [Fact]
        public void Base36ReadsBackToTheTick()
        {
            var text = Time.EncodeBase36();
            Assert.Equal(12, text.Length);
            Assert.Equal(Time, DateTimeEncoding.DecodeBase36(text.ToUpperInvariant()));
            Assert.Equal(DateTimeKind.Utc, DateTimeEncoding.DecodeBase36(text).Kind);
            Assert.True(string.CompareOrdinal(text, Time.AddTicks(1).EncodeBase36()) < 0);
        }

        [Fact]
        public void U10IsUnixSecondsWithTheTicksAsFraction()
        {
            Assert.Equal("0", DateTimeEncoding.EncodeU10(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)));
            Assert.Equal("1702463810.1234567", DateTimeEncoding.EncodeU10(Time));
            Assert.True(DateTimeEncoding.TryDecodeU10("1702463810.1234567", out var t));
            Assert.Equal(Time, t);
            Assert.False(DateTimeEncoding.TryDecodeU10("17x", out _));
        }

        [Fact]
        public void DecodeDetectTellsTheFormsApart()
        {
            Assert.Equal(Time, DateTimeEncoding.DecodeDetect(DateTimeEncoding.EncodeU10(Time)));
            Assert.Equal(Time, DateTimeEncoding.DecodeDetect(Time.EncodeBase36()));
            Assert.Equal(Time, DateTimeEncoding.DecodeDetect(Time.ToString("O")));
            Assert.Equal(DateTime.MinValue, DateTimeEncoding.DecodeDetect(DateTimeEncoding.EncodeU10(DateTime.MinValue)));
            Assert.Null(DateTimeEncoding.DecodeDetect(null));
            Assert.Null(DateTimeEncoding.DecodeDetect("not a time!"));
        }

        [Fact]
        public void TicksTooLargeForBase36AreRejected()
        {
            // 18 decimal digits read as base 36 overflow DateTime: the caller then takes them as ticks.
            Assert.False(DateTimeEncoding.TryDecodeBase36(Time.Ticks.ToString(), out _));
            Assert.Throws<FormatException>(() => DateTimeEncoding.DecodeBase36("ab-c"));
        }
    }
}
