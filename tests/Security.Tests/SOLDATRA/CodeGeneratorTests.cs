using System.Linq;
using System.Text.RegularExpressions;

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
        public void OrderOffTheIndexIsSortedThroughASpoolerAndOrderOnItIsNot()
        {
            var sorted = Compile("SELECT id, name FROM person ORDER BY name");
            Assert.Contains("SpoolerCreate", sorted);
            Assert.Contains("SpoolerSort", sorted);

            var indexed = Compile("SELECT id, name FROM person ORDER BY id");
            Assert.DoesNotContain("SpoolerCreate", indexed);
        }
    }
}
