using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

using Common.Data;
using DRATAVEL.SQL;

using Xunit;

namespace Security.Tests.DRATAVEL
{
    public class DRATAVELDatabaseSchemaTests
    {
        /// <summary>
        /// Every script is read as the object it is listed as (tables before procedures), and
        /// every procedure the accessors call is installed.
        /// </summary>
        [Fact]
        public void SchemaHoldsTheTablesAndEveryProcedureTheAccessorCalls()
        {
            var objects = new DRATAVELDatabaseSchema().Objects.ToList();

            Assert.All(objects, o => Assert.Equal(o.Name.StartsWith("CUBE_U_") ? SqlSchemaObjectType.table : SqlSchemaObjectType.procedure, o.ObjectType));
            Assert.True(objects.FindLastIndex(o => o.ObjectType == SqlSchemaObjectType.table) < objects.FindIndex(o => o.ObjectType == SqlSchemaObjectType.procedure));

            var called = new[] { "SQL", "Replication" }
                .SelectMany(folder => Directory.GetFiles(Path.Combine(FindSource(), "DRATAVEL", folder), "*.cs", SearchOption.AllDirectories))
                .SelectMany(f => Regex.Matches(File.ReadAllText(f), "\"(CUBE_P_[A-Za-z_]+)\"").Cast<Match>().Select(m => m.Groups[1].Value))
                .Distinct()
                .ToList();

            Assert.Contains("CUBE_P_AuthCheck", called);
            Assert.Contains("CUBE_P_RW_Signature", called);

            Assert.All(called, name => Assert.Contains(objects, o => o.Name == name));
        }

        static string FindSource()
        {
            var dir = new DirectoryInfo(Directory.GetCurrentDirectory());
            while (!Directory.Exists(Path.Combine(dir.FullName, "src", "DRATAVEL")))
                dir = dir.Parent;
            return Path.Combine(dir.FullName, "src");
        }
    }
}
