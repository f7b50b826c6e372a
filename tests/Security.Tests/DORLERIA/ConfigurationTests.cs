using System;
using System.IO;
using DORLERIA.Configuration;
using Xunit;

namespace Security.Tests.DORLERIA
{
    public class ConfigurationTests
    {
        [Fact]
        public void DefaultDirectoryIsCreatedUnderLocalApplicationDataFromItsPathElements()
        {
            var leaf = "t" + Guid.NewGuid().ToString("N");
            var dir = DORLERIAConfiguration.GetDefaultDirectory("Security.Tests", leaf);
            try
            {
                var expected = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Security.Tests", leaf);
                Assert.Equal(expected, dir);
                Assert.True(Directory.Exists(dir));
            }
            finally
            {
                Directory.Delete(dir);
            }
        }
    }
}
