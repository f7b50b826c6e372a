using System;
using System.IO;
using System.Text;

using global::Security.P4363;
using SOLDATRA.BlockDevices;
using SOLDATRA.BlockDevices.Abstract;
using SOLDATRA.BlockDevices.Protection;
using SOLDATRA.BlockDevices.Protection.P4248;
using SOLDATRA.BlockDevices.Serialization;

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

        [Fact]
        public void AProtectedStreamIsReadFromAPositionInsideABlock()
        {
            var text = Encoding.ASCII.GetBytes("secret page 0001secret page 0002");
            using (var stream = new ProtectedFileStream(new MemoryStream(), 0, new P4248ProtectionProvider(new byte[16])))
            {
                stream.Write(text, 0, text.Length);
                stream.Seek(-29, SeekOrigin.End);
                var part = new byte[5];
                Assert.Equal(5, stream.Read(part, 0, 5));
                Assert.Equal("ret p", Encoding.ASCII.GetString(part));
            }
        }

        private static ProtectionParameters Key(string keyid, string password)
            => new ProtectionParameters { Method = "password", KeyIdentifier = keyid, Credential = new PasswordCredential { KeyIdentifier = keyid, Password = password } };

        [Fact]
        public void AProtectedContainerIsWrittenAndReadUnderItsKeyAndRefusedUnderAnother()
        {
            var keyid = "BD-" + Guid.NewGuid().ToString("N").ToUpper();
            var right = Key(keyid, "right");
            var service = ProtectionManager.Instance.GetService("password");

            // The protection records lead the container as consolidation lays them out (it is
            // turned off in this engine, so nothing else writes them): key cryptogram and first
            // verification in the clear, the rest through the protected stream.
            var layout = new ContainerProtection("password");
            layout.Add(right);
            layout.GenerateCryptograms();
            using (var output = new FileStream(_path, FileMode.CreateNew))
            {
                foreach (var entry in layout.Entries)
                    BlockSerializer.Serialize(output, entry.Header);
                BlockSerializer.Serialize(output, layout.CreateVerificationHeader(1));
                BlockSerializer.Serialize(layout.OpenStream(output), layout.CreateVerificationHeader(2));
            }
            service.RemoveCredential(right.Credential);

            try
            {
                var first = new BDCS4225(_path);
                first.SetProtection(Key(keyid, "right"));
                var file = first.Open("catalog.db");
                // The engine writes whole pages; the protected stream takes whole 16-byte blocks.
                file.Write(new IOParameters { FileOffset = 0, Length = 16, Buffer = Encoding.ASCII.GetBytes("secret page 0001") });
                file.Close();
                first.Dispose();
                Assert.DoesNotContain("secret", Encoding.ASCII.GetString(File.ReadAllBytes(_path)));
                service.RemoveCredential(service.LookupCredential(keyid));

                var second = new BDCS4225(_path);
                second.SetProtection(Key(keyid, "right"));
                var again = second.Open("catalog.db");
                Assert.Equal("secret page 0001", Encoding.ASCII.GetString(Read(again, 0, 16, out var count), 0, count));
                again.Close();
                second.Dispose();
                service.RemoveCredential(service.LookupCredential(keyid));

                var third = new BDCS4225(_path);
                third.SetProtection(Key(keyid, "wrong"));
                // The key cryptogram does not open under the wrong password (a padding error, or
                // rarely a key of the wrong shape), so loading fails and the open with it.
                Assert.ThrowsAny<Exception>(() => third.Open("catalog.db"));
                Assert.False(third.IsOpen);
                third.Dispose();
            }
            finally
            {
                var left = service.LookupCredential(keyid);
                if (left != null) service.RemoveCredential(left);
            }
        }
    }
}
