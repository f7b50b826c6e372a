using System;
using System.IO;
using System.Text;

using SOLDATRA.BlockDevices;
using SOLDATRA.BlockDevices.Abstract;

using Xunit;

namespace Security.Tests.SOLDATRA
{
    public class BlockDeviceTests : IDisposable
    {
        private readonly string _path = Path.Combine(Path.GetTempPath(), "bdcs-" + Guid.NewGuid().ToString("N") + ".dat");

        public void Dispose() => File.Delete(_path);

        private static byte[] Read(BlockDeviceFile file, long offset, int length, out int count)
        {
            var io = new IOParameters { FileOffset = offset, Length = length, Buffer = new byte[length] };
            count = file.Read(io);
            return io.Buffer;
        }

        [Fact]
        public void FileWrittenIntoAContainerIsReadBackAfterReopening()
        {
            var first = new BDCS4225(_path);
            var file = first.Open("catalog.db");
            file.Write(new IOParameters { FileOffset = 0, Length = 5, Buffer = Encoding.ASCII.GetBytes("hello") });
            // A later write over part of the range replaces just that part.
            file.Write(new IOParameters { FileOffset = 3, Length = 4, Buffer = Encoding.ASCII.GetBytes("LOWO") });
            file.Close();
            first.Dispose();

            var second = new BDCS4225(_path);
            var again = second.Open("catalog.db");
            var data = Read(again, 0, 10, out var count);
            Assert.Equal(7, count);
            Assert.Equal("helLOWO", Encoding.ASCII.GetString(data, 0, count));
            Assert.Equal("LOW", Encoding.ASCII.GetString(Read(again, 3, 3, out _)));
            again.Close();
            second.Dispose();
        }

        [Fact]
        public void FileIsNotReopenedUnderAnotherKind()
        {
            var container = new BDCS4225(_path);
            var file = container.Open("work.tmp", DeviceKind.TEMP);
            var ex = Assert.ThrowsAny<Exception>(() => container.Open("work.tmp", DeviceKind.DATA));
            Assert.Contains("E4225-13", ex.ToString());
            file.Close();
            container.Dispose();
        }
    }
}
