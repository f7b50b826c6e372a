using System.IO;
using System.Linq;
using System.Text;
using Common;
using DORLERIA.Repositories;
using Xunit;

namespace Security.Tests.DORLERIA
{
    public class StreamRepositoryTests
    {
        [Fact]
        public void VolatileRepositoryReturnsAStoredStreamByItsDigestKey()
        {
            var repository = new VolatileStreamRepository();
            var bytes = Encoding.UTF8.GetBytes("hello, repository");

            var key = repository.Put(new MemoryStream(bytes));

            Assert.Equal(bytes.ToSHA256(), key);
            Assert.True(repository.Head(key));
            Assert.Equal(key, repository.Put(new MemoryStream(bytes)));
            using (var s = repository.Get(key))
            using (var copy = new MemoryStream())
            {
                s.CopyTo(copy);
                Assert.Equal(bytes, copy.ToArray());
            }
            Assert.False(repository.Head(Encoding.UTF8.GetBytes("other").ToSHA256()));
        }
    }
}
