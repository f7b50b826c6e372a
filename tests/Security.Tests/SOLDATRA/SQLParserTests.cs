using System.Linq;

using SOLDATRA.Exceptions;
using SOLDATRA.Extensions;
using SOLDATRA.Language;
using SOLDATRA.Language.Procedures;
using SOLDATRA.Parser;
using SOLDATRA.Tokens;

using Xunit;

namespace Security.Tests.SOLDATRA
{
    public class SQLParserTests
    {
        internal const string Schema =
            "CREATE SCHEMA 1 user\n" +
            "CREATE TABLE 1 user.person (id INT NOT NULL, name VARCHAR(20) NULL, CONSTRAINT pk PRIMARY KEY (id))\n" +
            "CREATE TABLE 2 user.note (id INT NOT NULL, person INT NOT NULL, body VARCHAR(100) NULL, CONSTRAINT pk PRIMARY KEY (id))\n";

        internal static SQLCompiler CreateCompiler()
        {
            var compiler = new SQLCompiler(null);
            compiler.ParseSchema(Schema);
            return compiler;
        }

        private static string Reparse(string sql)
        {
            var core = new SQLParserCore(CreateCompiler().Catalog);
            var query = (AdHocQuery)core.Parse(new Tokenizer(sql));
            return query.Statements.Single().ToSQL();
        }

        [Fact]
        public void SchemaTextBuildsTheCatalog()
        {
            var catalog = CreateCompiler().Catalog;
            Assert.Equal(new[] { "user" }, catalog.Schemas.Select(s => s.Name));
            Assert.Equal(new[] { "person", "note" }, catalog.Tables.Select(t => t.Name));
            Assert.Equal(new[] { "id", "person", "body" }, catalog.Tables.Last().Columns.Select(c => c.Name));
        }

        [Theory]
        [InlineData("SELECT p.name, n.body FROM person p JOIN note n ON n.person = p.id WHERE p.id = 3 ORDER BY n.id",
            "SELECT [p].[name], [n].[body] FROM [person] AS [p] JOIN [note] AS [n] ON [n].[person] = [p].[id] WHERE [p].[id] = 3 ORDER BY [n].[id]")]
        [InlineData("SELECT id FROM person WITH (INDEX(pk)) WHERE id = 3",
            "SELECT [person].[id] FROM [person] WHERE [person].[id] = 3")]
        [InlineData("INSERT INTO note (id, person, body) VALUES (1, 3, 'it''s')",
            "INSERT [note] (id, person, body) VALUES (1, 3, 'it''s')")]
        [InlineData("UPDATE person SET name = 'x' WHERE id = 3",
            "UPDATE [person] SET [person].[name] = 'x' WHERE [person].[id] = 3")]
        [InlineData("DELETE note WHERE person = 3",
            "DELETE [note] WHERE [note].[person] = 3")]
        [InlineData("SELECT id FROM person WHERE (id + 1) * 2 = 4 AND (id) = 1",
            "SELECT [person].[id] FROM [person] WHERE ([person].[id] + 1) * 2 = 4 AND ([person].[id]) = 1")]
        public void StatementIsParsedAndWrittenBack(string sql, string expected)
        {
            Assert.Equal(expected, Reparse(sql));
        }

        [Fact]
        public void TableTextSentToTheLibraryIsReadBackAsTheSameTable()
        {
            var text = CodeGeneratorTests.SchemaEntries("CREATE TABLE user.tag (id INT NOT NULL IDENTITY, label VARCHAR(10) NOT NULL, "
                + "CONSTRAINT pk PRIMARY KEY (id), CONSTRAINT label_uq UNIQUE (label DESC))").Single().Text;
            var compiler = CreateCompiler();
            compiler.ParseSchema(Schema + text + "\n");
            var table = compiler.Catalog.Tables.Single(t => t.Name == "tag");
            Assert.Equal(3, table.ID);
            Assert.Equal(new[] { "id", "label" }, table.Columns.Select(c => c.Name));
            Assert.Equal(1, table.IdentityColumnID);
            Assert.Equal(new[] { "id" }, table.PrimaryKey.Columns.Select(c => c.Name));
            var unique = table.Indexes.Last();
            Assert.Equal(("label_uq", "label", global::SOLDATRA.LogicalSchema.SortOrder.Descending), (unique.Name, unique.Columns.Single().Name, unique.Columns.Single().Order));
        }

        [Fact]
        public void UniqueKeyIndexFollowsThePrimaryKey()
        {
            var compiler = CreateCompiler();
            compiler.ParseSchema(Schema + "CREATE TABLE 3 user.tag (id INT NOT NULL, label VARCHAR(10) NOT NULL, "
                + "CONSTRAINT pk PRIMARY KEY (id), CONSTRAINT label_uq UNIQUE (label))\n");
            var table = (global::SOLDATRA.Language.Schemas.Table)compiler.Catalog.Tables.Single(t => t.Name == "tag");
            Assert.Equal(new[] { 0, 1 }, table.Indexes.Select(table.IndexOf));
        }

        [Fact]
        public void CreateProcedureIsParsedWithItsParameters()
        {
            var compiler = CreateCompiler();
            compiler.ParseSchema(Schema + "CREATE PROCEDURE 1 user.notes_of @person INT AS SELECT body FROM note WHERE person = @person\n");
            var procedure = compiler.Catalog.Procedures.Single();
            Assert.Equal("notes_of", procedure.Name);
            Assert.Equal(new[] { "@person" }, procedure.Parameters.Select(p => p.Name));
            Assert.Single(procedure.Statements);
        }

        [Fact]
        public void SyntaxErrorIsReportedWithItsPlace()
        {
            var compiler = CreateCompiler();
            var ex = Assert.Throws<ParserSyntaxErrorException>(() => compiler.GenerateDynamicCode(
                new global::SOLDATRA.PhysicalSchema.SQLCompilerParameters { SQLText = "SELECT id FROM person\nWHERE id = 1\n  foo", SourceFileURI = "q.sql" }));
            Assert.Equal(3, ex.Location.LineNumber);
            Assert.Equal("q.sql", ex.Location.FileName);
            Assert.StartsWith("q.sql(3,", ex.Message);
        }
    }
}
