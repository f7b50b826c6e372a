using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DORLERIA.Repositories;
using DORLERIA.Streams;
using DORLERIA.Streams.Data;
using DORLERIA.Streams.IO.Contexts;
using Xunit;

namespace Security.Tests.DORLERIA.Core
{
    public class LocalRepositoryTests : IDisposable
    {
        private readonly string _cache;

        public LocalRepositoryTests()
        {
            _cache = Path.Combine(Path.GetTempPath(), "core-cache-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_cache);
            RepositoryManager.DefaultLocalCacheDirectory = _cache;
            RepositoryManager.Instance.Clear();
        }

        public void Dispose()
        {
            RepositoryManager.DefaultLocalCacheDirectory = null;
            RepositoryManager.Instance.Clear();
            try { Directory.Delete(_cache, true); } catch (IOException) { }
        }

        [Fact]
        public async Task StreamWrittenToTheLocalRepositoryIsReadBackByItsLocator()
        {
            var content = Enumerable.Range(0, 100000).Select(i => (byte)(i * 7)).ToArray();
            IStreamLocator locator;
            using (var buffer = new DORLERIAStream())
            {
                buffer.Write(content, 0, content.Length);
                locator = await RepositoryManager.Instance.GetWriter().WriteAsync(buffer.Locator);
            }

            Assert.True(locator.IsPersistent);
            Assert.True(RepositoryManager.Instance.GetRepositoryLocator(".").IsLocalRepository());
            Assert.NotEmpty(Directory.GetFiles(_cache, "*", SearchOption.AllDirectories));

            // The locator travels as a source string, as file content refers to it.
            var source = locator.ToSourceString();
            var back = new MemoryStream();
            using (var s = new DORLERIAStream(locator: LocatorFormatter.FromSourceString(source), forreadonly: true, bindingsource: null))
            {
                s.CopyTo(back);
            }
            Assert.Equal(content, back.ToArray());
        }

        [Fact]
        public async Task StreamOfMoreFragmentsThanALevelHoldsIsReadBackWhole()
        {
            // Five fragments, two to a level: the last fragment is a level of its own on top.
            var content = Enumerable.Range(0, 5000).Select(i => (byte)(i * 7)).ToArray();
            IStreamLocator locator;
            using (var buffer = new DORLERIAStream())
            {
                buffer.Write(content, 0, content.Length);
                Task<IStreamLocator> write;
                using (new RepositoryWriteContext("test") { Fragmentation = new FragmentationParameters { MaximumFragmentLength = 1024, MaximumNumberOfSegments = 2 } })
                    write = RepositoryManager.Instance.GetWriter().WriteAsync(buffer.Locator);
                locator = await write;
            }

            var back = new MemoryStream();
            using (var s = new DORLERIAStream(locator: locator, forreadonly: true, bindingsource: null))
            {
                s.CopyTo(back);
            }
            Assert.Equal(content, back.ToArray());
        }
    }
}
