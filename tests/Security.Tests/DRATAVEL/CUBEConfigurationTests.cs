using System;
using System.Data.Common;

using DRATAVEL.Configuration;

using Xunit;

namespace Security.Tests.DRATAVEL
{
    public class CUBEConfigurationTests
    {
        /// <summary>
        /// The connection string of an MSSQL host with SQL authentication reads back attribute for
        /// attribute, a password with ';' included; a missing catalog is refused.
        /// </summary>
        [Fact]
        public void ConnectionStringCarriesTheAttributesAndNeedsACatalog()
        {
            var p = new CUBEConfigurationParameters
            {
                DatabaseCatalogName = "cube",
                DatabaseServer = "127.0.0.1",
                DatabaseUserName = "sa",
                DatabasePassword = "a;b=c",
            };

            var builder = new DbConnectionStringBuilder { ConnectionString = p.GetConnectionString() };

            Assert.Equal("MSSQL", builder["Provider"]);
            Assert.Equal("cube", builder["Initial Catalog"]);
            Assert.Equal("a;b=c", builder["Password"]);
            Assert.False(builder.ContainsKey("Integrated Security"));

            Assert.Throws<ArgumentException>(() => new CUBEConfigurationParameters().GetConnectionString());
        }
    }
}
