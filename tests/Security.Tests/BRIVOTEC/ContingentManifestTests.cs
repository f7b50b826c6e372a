using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using BRIVOTEC.Contingent;

using Xunit;

namespace Security.Tests.BRIVOTEC
{
    public class ContingentManifestTests
    {
        [Fact]
        public async Task ManifestIsReadIntoItsEndpoints()
        {
            var name = "test" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".example";
            var directory = Path.Combine(Path.GetTempPath(), "brivotec-" + name);
            Directory.CreateDirectory(directory);
            File.WriteAllText(Path.Combine(directory, name + ".xml"),
                "<Contingent xmlns='urn:bralera.example:contingent:4776'>" +
                "<ContingentName>" + name + "</ContingentName><DisplayName>Test</DisplayName>" +
                "<EndPoint>127.0.0.1:19791</EndPoint><EndPoint>127.0.0.1:19792</EndPoint>" +
                "<Redundancy Minimum='3'/></Contingent>");
            try
            {
                ContingentManifestCache.Instance.SearchPath.Add(directory);
                var manifest = await ContingentManifestCache.Instance.LookupContingent(name.ToUpper());

                Assert.Equal(name, manifest.ContingentName);
                Assert.Equal(new[] { "127.0.0.1:19791", "127.0.0.1:19792" }, manifest.EndPoints.ToArray());
                Assert.Equal(3, manifest.MinimumRedundancy);
                Assert.Equal(5, manifest.MaximumRedundancy);
                Assert.Null(manifest.SimulatorConfiguration);
                // A name that is no valid contingent name is refused before any search.
                await Assert.ThrowsAsync<ArgumentException>(() => ContingentManifestCache.Instance.LookupContingent("../x"));
            }
            finally
            {
                ContingentManifestCache.Instance.SearchPath.Remove(directory);
                Directory.Delete(directory, true);
            }
        }

        [Fact]
        public async Task AContingentWithoutAManifestIsRefused()
        {
            var lookup = ContingentManifestCache.Instance.LookupContingent("none" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".example");

            Assert.Same(lookup, await Task.WhenAny(lookup, Task.Delay(30000)));
            var error = await Assert.ThrowsAsync<ApplicationException>(() => lookup);
            Assert.StartsWith("E4776-10:", error.Message);
        }
    }
}
