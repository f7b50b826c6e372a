using System;
using System.IO;
using System.Linq;
using System.Text;
using Common;
using DORLERIA.Repositories;
using DORLERIA.Streams.Caching;
using DORLERIA.Streams.IO.Read;
using DORLERIA.Streams.Segments;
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

        [Fact]
        public void AnInstallOfAFileThatDoesNotMatchItsKeyFailsAndALaterInstallOfTheKeySucceeds()
        {
            var directory = Path.Combine(Path.GetTempPath(), "lsr" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            try
            {
                var repository = new LocalStreamRepository(directory);
                var bytes = Encoding.UTF8.GetBytes("hello, cache");
                var other = Path.GetTempFileName();
                var right = Path.GetTempFileName();
                File.WriteAllText(other, "other");
                File.WriteAllBytes(right, bytes);

                var install = repository.InstallFileAsync(bytes.ToSHA256(), other);
                var error = Assert.Throws<AggregateException>(() => install.Wait(30000));
                Assert.Contains("E4291-11", error.InnerException.Message);

                Assert.True(repository.InstallFile(bytes.ToSHA256(), right).WasInstalled);
                Assert.True(repository.Head(bytes.ToSHA256()));
                File.Delete(other);
            }
            finally
            {
                Directory.Delete(directory, true);
            }
        }

        [Fact]
        public void AnInstallThatTheStreamIsDeletedDuringStillCompletes()
        {
            var directory = Path.Combine(Path.GetTempPath(), "lsr" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            try
            {
                var repository = new LocalStreamRepository(directory);
                var bytes = new byte[8 << 20];
                new Random(7).NextBytes(bytes);
                var key = bytes.ToSHA256();
                var file = Path.GetTempFileName();
                File.WriteAllBytes(file, bytes);

                // the delete is queued while the install still hashes the file
                var install = repository.InstallFileAsync(key, file);
                var delete = repository.Delete(key);

                Assert.True(delete.Wait(30000));
                Assert.True(((IAsyncResult)install).AsyncWaitHandle.WaitOne(30000));
                for (var i = 0; i < 300 && File.Exists(file); ++i) System.Threading.Thread.Sleep(100);
            }
            finally
            {
                Directory.Delete(directory, true);
            }
        }

        [Fact]
        public void AStaticSectionIsReadAtAnOffsetBeyondTwoGiB()
        {
            var segment = new StaticSegment(new PositionStream(3L << 30), 0, 3L << 30);
            var buffer = new byte[4];

            var read = new RepositoryReadStaticTask(segment, 0x80000010L, buffer, 0, 4).Start().Result;

            Assert.Equal(4, read.Bytes);
            Assert.Equal(new byte[] { 0x80, 0x80, 0x80, 0x80 }, buffer);
        }

        /// <summary>A read-only stream whose every byte is the top byte of its own position.</summary>
        private class PositionStream : Stream
        {
            private readonly long _length;

            public PositionStream(long length) { _length = length; }

            public override bool CanRead => true;
            public override bool CanSeek => true;
            public override bool CanWrite => false;
            public override long Length => _length;
            public override long Position { get; set; }

            public override int Read(byte[] buffer, int offset, int count)
            {
                var n = (int)Math.Max(0, Math.Min(count, _length - Position));
                for (var i = 0; i < n; i++) buffer[offset + i] = (byte)((Position + i) >> 24);
                Position += n;
                return n;
            }

            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
            public override void SetLength(long value) => throw new NotSupportedException();
            public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
            public override void Flush() { }
        }
    }
}
