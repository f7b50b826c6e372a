using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

using Common.Data;
using DRATAVEL.SQL;
using SOLDATRA.Parser;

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

        /// <summary>
        /// Every script is in the dialect the VDB engine parses: the tables read back as its
        /// catalog, and each procedure compiles against them into the engine's code.
        /// </summary>
        [Fact]
        public void EveryScriptCompilesWithTheEnginesCompiler()
        {
            var objects = new DRATAVELDatabaseSchema().Objects.ToList();
            var catalog = new StringBuilder("CREATE SCHEMA 1 dbo\n");
            int id = 1;
            foreach (var o in objects)
                catalog.Append("CREATE " + (o.ObjectType == SqlSchemaObjectType.table ? "TABLE " : "PROCEDURE ") + id++ + " dbo." + o.Name + " " + o.SQL + "\n");

            var compiler = new SQLCompiler(null);
            compiler.ParseSchema(catalog.ToString());

            Assert.Equal(objects.Count(o => o.ObjectType == SqlSchemaObjectType.table), compiler.Catalog.Tables.Count());
            Assert.All(compiler.Catalog.Procedures, p => Assert.NotEmpty(p.GetByteCode()));
            Assert.Equal(objects.Count(o => o.ObjectType == SqlSchemaObjectType.procedure), compiler.Catalog.Procedures.Count());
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
