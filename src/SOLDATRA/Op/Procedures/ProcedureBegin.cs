/*
 * Opens a procedure body. It records the procedure's parameter count, variable count, a fixed
 * value of 3 and a memory size. With a variable-length writer these go out as four variable-length
 * integers. Otherwise they go out as four 16-bit values in a single data block.
 */
using SOLDATRA.Diagnostics;
using SOLDATRA.Extensions;
using SOLDATRA.Factory;
using SOLDATRA.Interfaces;
using SOLDATRA.JIT;
using SOLDATRA.LogicalSchema;
using SOLDATRA.PhysicalSchema;
using System;
using System.IO;
using System.Linq;

namespace SOLDATRA.Op.Procedures
{
    [Opcode(OpcodeClass.Variable, false)]
    class ProcedureBegin : ProcedureInstruction
    {
        public IProcedure Procedure { get; }

        /// <summary>
        /// Settable by the code generator and written last in both encodings.
        /// </summary>
        public Int32 MemoryRequired { get; set; }

        public ProcedureBegin(IProcedure proc) : base()
        {
            this.Procedure = proc;
            // The default of 1024 is used until MemoryRequired is set, and ToString prints it in
            // hex, so 1024 shows as 400.
            this.MemoryRequired = 1024;
        }

        protected override string DecorateToString(string result)
        {
            return base.DecorateToString(result) +
                "VDATA[" + this.MemoryRequired.ToString("X") +
                "] " + Procedure.Variables.Count().ToString() + " variable(s) " +
                Procedure.Parameters.Count().ToString() + " parameter(s)";
        }

        public override void Emit(IInstructionWriter writer)
        {
            // The stream is filled and emitted only in the fixed-width branch. The variable-length
            // branch writes straight to the writer.
            using (var memoryStream = new MemoryStream())
            {
                var nb = writer as IInstructionWriterNB;

                if (nb != null)
                {
                    nb.WriteVarInteger(Procedure.Parameters.Count());
                    nb.WriteVarInteger(Procedure.Variables.Count());
                    nb.WriteVarInteger(3);
                    nb.WriteVarInteger(MemoryRequired);
                }
                else
                {
                    // Each count is cast to Int16 before writing, in the same order as the
                    // variable-length branch.
                    memoryStream.WriteInt16((Int16)Procedure.Parameters.Count());
                    memoryStream.WriteInt16((Int16)Procedure.Variables.Count());
                    memoryStream.WriteInt16((Int16)3);
                    memoryStream.WriteInt16((Int16)MemoryRequired);

                    writer.WriteData(memoryStream.ToArray());
                }
            }
        }
    }
} // eof SOLDATRA.Op.Procedures
