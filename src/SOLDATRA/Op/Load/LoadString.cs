/*
 * Pushes a constant string typed VARCHAR sized to the string. The payload is the UTF-8 bytes after
 * a type header carrying the IsCommandData flag.
 */
using Common;
using SOLDATRA.DataTypes;
using SOLDATRA.Diagnostics;
using SOLDATRA.Factory;
using SOLDATRA.Interfaces;
using SOLDATRA.JIT;
using SOLDATRA.LogicalSchema;
using SOLDATRA.PhysicalSchema;
using System;
using System.Text;

namespace SOLDATRA.Op.Load
{
    [Opcode(OpcodeClass.Variable, false)]
    public class LoadString : LoadInstruction
    {
        public override string StringValue { get; }

        public LoadString(string s) : base()
        {
            // A null string is rejected at construction.
            s = s ?? throw new ArgumentNullException(nameof(s));

            var dt = new VARCHAR();
            // The length is the character count, so "abc" gives 3. The UTF-8 payload can be longer
            // for non-ASCII text.
            dt.SetMaximumLength(s.Length);

            _dt = dt;
            this.StringValue = s;
        }

        protected override string DecorateToString(string result)
        {
            return base.DecorateToString(result);
        }

        public override void Emit(IInstructionWriter writer)
        {
            writer.WriteType(DataTypeIdentifier.VARCHAR, this.IsCommandData);
            writer.WriteData(Encoding.UTF8.GetBytes(this.StringValue));
        }
    }
} // eof SOLDATRA.Op.Load
