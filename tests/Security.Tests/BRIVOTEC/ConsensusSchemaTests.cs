using System.Linq;
using System.Text;

using BRIVOTEC.Consensus.Database;
using Common.Data;
using SOLDATRA.Parser;
using SOLDATRA.PhysicalSchema;

using Xunit;

namespace Security.Tests.BRIVOTEC
{
    public class ConsensusSchemaTests
    {
        /// <summary>
        /// The consensus node's schema: every table and procedure script it lists is embedded and
        /// compiles with the engine's own compiler, the procedures against the tables.
        /// </summary>
        [Fact]
        public void EveryScriptOfTheSchemaCompiles()
        {
            var schema = new BRIVOTECDatabaseSchema();
            Assert.Equal(15, schema.Objects.Count());

            var tables = schema.Objects.Where(o => o.ObjectType == SqlSchemaObjectType.table).ToList();
            var catalog = new StringBuilder("CREATE SCHEMA 1 dbo\n");
            for (int i = 0; i < tables.Count; i++)
                catalog.Append("CREATE TABLE " + (i + 1) + " dbo." + tables[i].Name + " " + tables[i].SQL.Trim() + "\n");
            var compiler = new SQLCompiler(null);
            compiler.ParseSchema(catalog.ToString());
            Assert.Equal(5, compiler.Catalog.Tables.Count());

            foreach (var p in schema.Objects.Where(o => o.ObjectType == SqlSchemaObjectType.procedure))
            {
                var code = compiler.GenerateDynamicCode(new SQLCompilerParameters { SQLText = "CREATE PROCEDURE " + p.Name + " " + p.SQL, SourceFileURI = p.Name });
                Assert.NotEmpty(code.CommandCode);
            }
        }
    }
}
