using System.IO;
using DORLERIA.Local;
using Xunit;

namespace Security.Tests.DORLERIA
{
    public class LocalFileInformationTests
    {
        [Fact]
        public void VolumeOfAPathIsTheMountHoldingItAndThePathRelativeToIt()
        {
            var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "lfi-" + Path.GetRandomFileName())).FullName;
            try
            {
                var info = new LocalFileInformation(dir);
                var volume = info.GetVolumeInformation();

                Assert.True(info.Exists);
                Assert.Equal("file", info.GetURI().Scheme);
                Assert.StartsWith(volume.MountPoint, dir);
                Assert.Equal(Path.GetFullPath(dir), Path.GetFullPath(Path.Combine(volume.MountPoint, volume.RelativePath)));
                Assert.False(new LocalFileInformation(Path.Combine(dir, "missing")).Exists);
            }
            finally
            {
                Directory.Delete(dir);
            }
        }
    }
}
