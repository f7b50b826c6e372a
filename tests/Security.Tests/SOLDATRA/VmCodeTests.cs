using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using SOLDATRA.Exceptions;
using SOLDATRA.Factory;
using SOLDATRA.Interop;
using SOLDATRA.Language;
using SOLDATRA.Language.Expressions;
using SOLDATRA.Op;
using SOLDATRA.Op.Record;
using SOLDATRA.Op.Statements;
using SOLDATRA.PhysicalSchema;
using SOLDATRA.Records;
using SOLDATRA.Tokens;

using Xunit;

namespace Security.Tests.SOLDATRA
{
    public class VmCodeTests
    {
        private class Reader : VmCodeReader
        {
            public readonly List<int> Completed = new List<int>();
            public readonly List<string> Printed = new List<string>();
            protected override void Print(DataTypeIdentifier typeid, byte[] data) { Printed.Add(typeid + ":" + System.Text.Encoding.UTF8.GetString(data)); }
            public IReadOnlyList<RecordSet> Detach() => DetachResults();
            protected override void ProcessStatementCompleted(int status) { Completed.Add(status); }
        }

        /// <summary>
        /// The trailer is sent by the library only: a Double-class word and the affected-row count.
        /// </summary>
        private static byte[] Trailer(int rows)
        {
            uint iw0 = ((uint)OpcodeClass.Double << InstructionFormat.ClassOffset) | ((uint)InstructionCode.RecordSetTrailer << InstructionFormat.OpcodeOffset);
            return BitConverter.GetBytes(iw0).Concat(BitConverter.GetBytes(rows)).ToArray();
        }

        [Fact]
        public void RecordSetHeaderWrittenIsReadBackAsItsLayout()
        {
            var fields = new Bucket[] {
                new LabeledExpression(new Constant(new Number(1), DataTypeFactory.INT), "n"),
                new LabeledExpression(new Constant(new QuotedString("abc"), DataTypeFactory.Create(DataTypeIdentifier.VARCHAR).WithMaximumLength(20)), "s"),
            };
            var code = new VmCodeWriter().Encode(new Instruction[] { new RecordSetHeader(fields, true), new StatementCompleted() });
            Assert.Equal(0, code.Length % 4);

            using (var reader = new Reader())
            {
                reader.Decode(code.Concat(Trailer(0)).ToArray(), 0, code.Length + 8);
                var set = reader.Detach().Single();
                Assert.Equal(new[] { "n", "s" }, set.Layout.Fields.Select(f => f.Name));
                Assert.Equal(new[] { DataTypeIdentifier.INT, DataTypeIdentifier.VARCHAR }, set.Layout.Fields.Select(f => f.DataType.TypeID).ToArray());
                Assert.Equal(20, set.Layout.Fields[1].DataType.MaximumLength);
                Assert.Equal(new[] { 0 }, reader.Completed);
            }
        }

        /// <summary>
        /// What PRINT sends back: a Variable-class word, the value's type in the flags, the bare
        /// value as data padded to four bytes (none for NULL).
        /// </summary>
        private static byte[] Printed(DataTypeIdentifier type, byte[] value)
        {
            uint iw0 = ((uint)OpcodeClass.Variable << InstructionFormat.ClassOffset) | ((uint)InstructionCode.Print << InstructionFormat.OpcodeOffset)
                | ((uint)type << InstructionFormat.FlagsOffset) | (uint)value.Length;
            return BitConverter.GetBytes(iw0).Concat(value).Concat(Enumerable.Repeat((byte)0xBB, (4 - value.Length % 4) % 4)).ToArray();
        }

        [Fact]
        public void PrintComesBackAsAVariableClassValueNullAlsoAsTheLastWord()
        {
            var code = Printed(DataTypeIdentifier.VARCHAR, System.Text.Encoding.UTF8.GetBytes("hello")).Concat(Printed(DataTypeIdentifier.INT, new byte[0])).ToArray();
            using (var reader = new Reader())
            {
                reader.Decode(code, 0, code.Length);
                Assert.Equal(new[] { "VARCHAR:hello", "INT:" }, reader.Printed);
            }
        }

        [Fact]
        public void RaiseErrorCarriesItsStatusToTheReader()
        {
            var code = new VmCodeWriter().Encode(new Instruction[] { new global::SOLDATRA.Op.Errors.RaiseError(DB_STATUS.E_OBJECT_EXISTS) });
            using (var reader = new Reader())
            {
                var ex = Assert.Throws<RaiseErrorException>(() => reader.Decode(new MemoryStream(code)));
                Assert.Equal(DB_STATUS.E_OBJECT_EXISTS, ex.Status);
            }
        }

        [Fact]
        public void InstructionWithoutACodeOfItsNameIsRefused()
        {
            var ex = Assert.Throws<ArgumentException>(() => new VmCodeWriter().Encode(new Instruction[] { new Unknown() }));
            Assert.StartsWith("E2446-08", ex.Message);
        }

        [Opcode(OpcodeClass.Single)]
        private class Unknown : Instruction
        {
        }
    }
}
