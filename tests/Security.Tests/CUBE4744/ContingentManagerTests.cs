using System;
using System.Threading.Tasks;

using CUBE4744;

using Xunit;

namespace Security.Tests.CUBE4744
{
    public class ContingentManagerTests
    {
        [Fact]
        public async Task AContingentNoManifestDescribesIsRefused()
        {
            var name = "cube:unknown" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".example";
            var error = await Assert.ThrowsAsync<ApplicationException>(() => CUBE4744ContingentManager.Instance.GetClient(name, null));
            Assert.StartsWith("E4762-27:", error.Message);
            // a malformed name is refused before any lookup
            await Assert.ThrowsAsync<ArgumentException>(() => CUBE4744ContingentManager.Instance.GetClient(" ", null));
        }

        [Fact]
        public void ARepositoryUriNamesItsContingent()
        {
            // the form the repository driver hands on (cube://<contingent>/) and the bare cube:<contingent>
            Assert.Equal("alpha.example", CUBE4744ContingentManager.Instance.OpenContingent("cube://Alpha.example/").ContingentName);
            Assert.Equal("alpha.example", CUBE4744ContingentManager.Instance.OpenContingent("CUBE:alpha.example").ContingentName);
        }

        [Fact]
        public void TheViewerOfANameIsTheViewerOfItsContingent()
        {
            var entry = CUBE4744ContingentManager.Instance.OpenContingent("cube:viewer.example");
            Assert.Same(entry.Viewer, CUBE4744ContingentManager.Instance.GetViewer("CUBE:Viewer.example"));
        }
    }
}
