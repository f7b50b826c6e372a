using System.Text;

using Common;
using Common.Exceptions;

using Xunit;

namespace Security.Tests.Common
{
    public class CommandBufferTests
    {
        private static CommandBuffer Fill(CommandBuffer buffer, byte[] bytes)
        {
            Assert.True(buffer.GetBuffer(out int offset, out int count));
            System.Array.Copy(bytes, 0, buffer.Buffer, offset, bytes.Length);
            buffer.CommitBytes(bytes.Length);
            return buffer;
        }

        [Fact]
        public void ReadsCompleteLinesAndAppliesBackspace()
        {
            var buffer = Fill(new CommandBuffer(), Encoding.ASCII.GetBytes("ls -l\r\ncd x\by\npart"));
            Assert.Equal("ls -l", buffer.ReadLine());
            Assert.Equal("cd y", buffer.ReadLine());
            // A line without its terminator stays in the buffer.
            Assert.Null(buffer.ReadLine());
            Fill(buffer, Encoding.ASCII.GetBytes("ial\r\n"));
            Assert.Equal("partial", buffer.ReadLine());
        }

        [Fact]
        public void NonAsciiInputFollowsTheNormalizationSetting()
        {
            var bytes = Encoding.UTF8.GetBytes("caf\u00e9\n");
            Assert.Equal("caf", Fill(new CommandBuffer(), bytes).ReadLine());

            var unicode = new CommandBuffer();
            unicode.Settings.Normalization = CommandBufferNormalization.Unicode;
            Assert.Equal("caf\u00e9", Fill(unicode, bytes).ReadLine());

            var failing = new CommandBuffer();
            failing.Settings.Normalization = CommandBufferNormalization.FailNonAscii;
            Assert.Throws<CommandBufferException>(() => Fill(failing, bytes).ReadLine());
        }

        [Fact]
        public void ReadLinesCopiesEachLineWithOneLineEndAndDropsEmptyLines()
        {
            var buffer = Fill(new CommandBuffer(), Encoding.ASCII.GetBytes("ls\r\n\r\ncd\r\npart"));
            var output = new byte[64];
            int count = output.Length;

            Assert.True(buffer.ReadLines(output, 0, ref count));
            Assert.Equal("ls\r\ncd\r\n", Encoding.ASCII.GetString(output, 0, count));
        }

        [Fact]
        public void ReadContentEndsOnlyAtALoneDotLine()
        {
            var buffer = Fill(new CommandBuffer(), Encoding.ASCII.GetBytes(".\rx\r\nabc\r\n.\r\n"));
            var output = new byte[64];
            int count = output.Length;

            Assert.True(buffer.ReadContent(output, 0, ref count));
            Assert.Equal(".\rx\r\nabc\r\n", Encoding.ASCII.GetString(output, 0, count));
        }
    }
}
