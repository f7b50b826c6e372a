using System.Linq;
using System.Text.RegularExpressions;

using Common;

using SOLDATRA.Interop;
using SOLDATRA.Op;
using SOLDATRA.PhysicalSchema;

using Xunit;

namespace Security.Tests.SOLDATRA
{
    public class CodeGeneratorTests
    {
        /// <summary>
        /// The instruction names of the listing, in order.
        /// </summary>
        private static string[] Compile(string sql)
        {
            var code = SQLParserTests.CreateCompiler().GenerateDynamicCode(new SQLCompilerParameters { SQLText = sql });
            Assert.NotEmpty(code.CommandCode);
            return Regex.Matches(code.Listing, @"^\s+[0-9A-F]{4}\s+-?\d+ (\w+)", RegexOptions.Multiline)
                .Cast<Match>().Select(m => m.Groups[1].Value).ToArray();
        }

        /// <summary>
        /// The schema entries the code hands the library (kind, schema number, object number, text),
        /// read off the instruction words.
        /// </summary>
        internal static (int Kind, int Schema, int ID, string Text)[] SchemaEntries(string sql)
        {
            var code = SQLParserTests.CreateCompiler().GenerateDynamicCode(new SQLCompilerParameters { SQLText = sql }).CommandCode;
            var result = new System.Collections.Generic.List<(int, int, int, string)>();
            for (var i = 0; i < code.Length;)
            {
                var iw0 = System.BitConverter.ToUInt32(code, i);
                var cls = (OpcodeClass)(iw0 >> InstructionFormat.ClassOffset);
                var op = (InstructionCode)((iw0 >> InstructionFormat.OpcodeOffset) & (InstructionFormat.OpcodeLimit - 1));
                var length = (int)(iw0 & (InstructionFormat.LengthLimit - 1));
                if (op >= InstructionCode.SchemaCreateProcedure && op <= InstructionCode.SchemaCreateTable)
                {
                    var data = new System.IO.MemoryStream(code, i + 4, length);
                    result.Add(((int)data.ReadVarInteger(), (int)data.ReadVarInteger(), (int)data.ReadVarInteger(), System.Text.Encoding.UTF8.GetString(data.ReadVarBuffer())));
                }
                i += 4 + (cls == OpcodeClass.Double ? 4 : cls == OpcodeClass.Variable ? (length + 3) & ~3 : 0);
            }
            return result.ToArray();
        }

        [Fact]
        public void AdHocTablesAreSentWithTheirSchemaAndTheNextNumbersThere()
        {
            var entries = SchemaEntries("CREATE TABLE user.tag (id INT NOT NULL PRIMARY KEY, label VARCHAR(10) NULL)\n"
                + "CREATE TABLE label (id INT NOT NULL PRIMARY KEY)");
            Assert.Equal(new[] { (2, 1, 3), (2, 1, 4) }, entries.Select(e => (e.Kind, e.Schema, e.ID)));
        }

        [Fact]
        public void NewSchemaIsSentWithTheTablesTheBatchCreatesInIt()
        {
            var entries = SchemaEntries("CREATE SCHEMA extra\nCREATE TABLE extra.t (id INT NOT NULL PRIMARY KEY)\nCREATE TABLE extra.u (id INT NOT NULL PRIMARY KEY)");
            Assert.Equal(new[] { (1, 2, 2), (2, 2, 0), (2, 2, 1) }, entries.Select(e => (e.Kind, e.Schema, e.ID)));
            Assert.Equal("CREATE SCHEMA 2 extra", entries[0].Text);
        }

        private static string[] Between(string[] ins, string first, string last)
        {
            var from = System.Array.IndexOf(ins, first);
            var to = System.Array.LastIndexOf(ins, last);
            return ins.Skip(from).Take(to - from + 1).ToArray();
        }

        [Fact]
        public void SelectOnThePrimaryKeySeeksTheKeyThenOutputsTheRow()
        {
            var ins = Compile("SELECT name FROM person WHERE id = 3");
            Assert.Equal(new[] { "ProcedureBegin", "VariableInit", "LockSelect", "ProcedureEnter", "CursorOpen" }, ins.Take(5));
            Assert.Equal(new[] {
                "LoadInt32", "CursorSetField", "CursorSelect", "CursorMove", "BranchIfFalse",
                "RowCountIncrement", "RecordBegin", "CursorGetField", "RecordEnd", "RecordOutput" },
                Between(ins, "LoadInt32", "RecordOutput"));
            Assert.Equal(new[] { "RecordSetComplete", "RowCountComplete", "CursorClose", "ProcedureLeave", "ProcedureReturn" }, ins.Skip(ins.Length - 5));
        }

        [Fact]
        public void ConditionOffTheIndexScansAndFiltersEachRow()
        {
            var ins = Compile("SELECT id FROM person WHERE name = 'x'");
            Assert.DoesNotContain("CursorSetField", ins);
            Assert.Equal(new[] {
                "CursorSelect", "CursorMove", "BranchIfFalse",
                "CursorGetField", "LoadString", "BinaryOperation", "BranchIfFalse" },
                Between(ins, "CursorSelect", "BinaryOperation").Concat(new[] { "BranchIfFalse" }).ToArray());
        }

        [Fact]
        public void LeftJoinCountsTheInnerRowsAndClearsTheInnerCursorWhenNoneMatched()
        {
            var ins = Compile("SELECT p.name, n.body FROM person p LEFT JOIN note n ON n.person = p.id");
            Assert.Equal(new[] { "VariableIncrement", "Jump", "VariableGet", "LoadInt32", "BinaryOperation", "BranchIfFalse", "CursorClear" },
                Between(ins, "VariableIncrement", "CursorClear"));
        }

        [Fact]
        public void ScalarSubqueryInSetPrintAndReturnIsCompiledWithItsVariables()
        {
            var ins = Compile("DECLARE @n INT\nSET @n = (SELECT COUNT(*) FROM note WHERE person = 3)\n"
                + "PRINT (SELECT MAX(id) FROM note)\nRETURN (SELECT COUNT(*) FROM person)");
            Assert.Equal(3, ins.Count(i => i == "CursorClose"));
            Assert.Contains("Print", ins);
        }

        [Fact]
        public void AggregateSubqueryInTheSelectListCountsNoRowOfTheOuterSelect()
        {
            var ins = Compile("SELECT TOP 2 id, (SELECT COUNT(*) FROM note WHERE note.person = person.id) AS n FROM person");
            Assert.Single(ins, i => i == "RowCountIncrement");
        }

        [Fact]
        public void DeleteDeletesThroughTheCursorAndSendsNoRecords()
        {
            var ins = Compile("DELETE note WHERE person = 3");
            Assert.Contains("CursorDelete", ins);
            Assert.DoesNotContain("RecordSetHeader", ins);
            Assert.DoesNotContain("RecordOutput", ins);
        }

        [Fact]
        public void JoinPositionsEachCursorBeforeItReadsIt()
        {
            var listing = SQLParserTests.CreateCompiler().GenerateDynamicCode(new SQLCompilerParameters {
                SQLText = "SELECT p.name, COUNT(*) AS n FROM person p JOIN note n ON n.person = p.id GROUP BY p.name" }).Listing;
            var moved = new System.Collections.Generic.HashSet<string>();
            foreach (Match m in Regex.Matches(listing, @"^\s+[0-9A-F]{4}\s+-?\d+ (CursorMove|CursorGetField)\s+(C\[\w+\])", RegexOptions.Multiline))
            {
                if (m.Groups[1].Value == "CursorMove") moved.Add(m.Groups[2].Value);
                else Assert.Contains(m.Groups[2].Value, moved);
            }
            Assert.NotEmpty(moved);
        }

        [Fact]
        public void InsertSelectInsertsEachRowAndSendsNoRecordSet()
        {
            var ins = Compile("INSERT INTO note (id, person, body) SELECT id + 100, id, name FROM person WHERE id > 1");
            Assert.Contains("CursorInsert", ins);
            Assert.DoesNotContain("RecordSetHeader", ins);
            Assert.DoesNotContain("RecordSetComplete", ins);
        }

        [Fact]
        public void OrderOffTheIndexIsSortedThroughASpoolerAndOrderOnItIsNot()
        {
            var sorted = Compile("SELECT id, name FROM person ORDER BY name");
            Assert.Contains("SpoolerCreate", sorted);
            Assert.Contains("SpoolerSort", sorted);

            var indexed = Compile("SELECT id, name FROM person ORDER BY id");
            Assert.DoesNotContain("SpoolerCreate", indexed);
        }

        [Fact]
        public void OrderAgainstTheDirectionTheCursorReadsTheIndexIsSorted()
        {
            Assert.Contains("SpoolerSort", Compile("SELECT TOP 1 id FROM person ORDER BY id DESC"));
            Assert.Contains("SpoolerSort", Compile("SELECT id FROM person WHERE id < 5 ORDER BY id"));
        }
    }
}
