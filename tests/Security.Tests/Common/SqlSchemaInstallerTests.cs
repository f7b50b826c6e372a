using System;
using System.Collections.Generic;
using System.Data;

using Common.Data;

using Xunit;

namespace Security.Tests.Common
{
    public class SqlSchemaInstallerTests
    {
        private class Template : SqlSchemaTemplate
        {
            public Template()
            {
                ApplicationName = "test";
                Version = "1";
                AddObject(new SqlSchemaObject(SqlSchemaObjectType.table, "items", "(id int)"));
                AddObject(new SqlSchemaObject(SqlSchemaObjectType.view, "itemview", "AS SELECT id FROM items"));
            }
        }

        // A host that takes tables only and records what it was asked to install.
        private class TableHost : ISqlSchemaHost
        {
            public readonly List<string> Installed = new List<string>();
            public IDbConnection GetConnection() => throw new NotSupportedException();
            public bool IsSchemaObjectTypeSupported(SqlSchemaObjectType sotype) => (sotype & ~SqlSchemaObjectType.table) == 0;
            public bool IsSchemaObjectInstalled(SqlSchemaObjectType sotype, string name) => Installed.Contains(name);
            public void InstallSchemaObject(SqlSchemaObjectType sotype, string name, string sqltail, bool update) => Installed.Add(name);
            public void InstallUpgradeScript(string sql) => throw new NotSupportedException();
        }

        [Fact]
        public void InstallsTheTrackingTablesFirstAndRejectsKindsTheHostLacks()
        {
            var host = new TableHost();
            var installer = new SqlSchemaInstaller(host);

            var error = Assert.Throws<NotSupportedException>(() => installer.Install(new Template()));

            Assert.StartsWith("E2635-05:", error.Message);
            Assert.Contains("itemview", error.Message);
            Assert.Equal(new[] { "appschemaversion", "componentversion" }, host.Installed);
        }
    }
}
