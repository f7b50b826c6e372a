using System.IO;
using System.Threading.Tasks;

using Common;

using Xunit;

namespace Security.Tests.Common
{
    public class MultiplexStreamTests
    {
        [Fact]
        public async Task ReadersOfOneBaseKeepTheirOwnWindowAndPosition()
        {
            var source = new MultiplexStreamSourceAsync(new MemoryStream(new byte[] { 0, 1, 2, 3, 4, 5, 6, 7 }), false);
            var a = source.OpenReader(2, 4);
            var b = source.OpenReader(5, 100);
            var buffer = new byte[8];

            Assert.Equal(4, a.Length);
            Assert.Equal(3, b.Length);
            Assert.Equal(2, a.Read(buffer, 0, 2));
            Assert.Equal(3, await b.ReadAsync(buffer, 2, 8 - 2));
            Assert.Equal(2, a.Read(buffer, 5, 3));
            Assert.Equal(0, a.Read(buffer, 0, 1));
            Assert.Equal(new byte[] { 2, 3, 5, 6, 7, 4, 5, 0 }, buffer);
        }
    }
}
