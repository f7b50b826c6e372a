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
    }
}
