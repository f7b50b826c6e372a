/*
 * Calls a function with an explicitly given argument count and return type. Emit packs the
 * function ID, result type id and argument count into one call record for the writer. Balance pops
 * all arguments and pushes one result.
 */
using SOLDATRA.CodeGeneration;
using SOLDATRA.Diagnostics;
using SOLDATRA.Interfaces;
using SOLDATRA.JIT;
using SOLDATRA.LogicalSchema;
using SOLDATRA.Op.Flow;
using System;

namespace SOLDATRA.Op.Flow
{
    [Opcode(OpcodeClass.Variable, false)]
    class CallVarg : FlowInstruction
    {
        /// <summary>
        /// Supplied by the caller instead of being read from the function's argument list.
        /// </summary>
        public int ArgumentCount { get; }

        public override int Balance => 1 - ArgumentCount;

        public Language.Functions.FunctionCall Function { get; }

        public IDataType ReturnDataType { get; }

        public CallVarg(Language.Functions.FunctionCall call, IDataType returndt, int argumentcount ) : base()
        {
            this.Function = call;
            ArgumentCount = argumentcount;
            ReturnDataType = returndt;
        }

        protected override string DecorateToString(string result)
        {
            return base.DecorateToString(result) + Function.FunctionName + " (" + ArgumentCount.ToString() + ", " + ReturnDataType.GetReparseableString() + ")";
        }

        public override void Emit(IInstructionWriter writer)
        {
            // The 4096 limit keeps the count within the UInt16 field below. The function ID and
            // type id are narrowed by their casts.
            RuntimeChecking.Check((ArgumentCount < 4096), "E4238-07: call argument count exceeded.");

            var call = new PhysicalSchema.VM_CALL_VARG()
            {
                FunctionIdentifier = (UInt32)Function.ID,
                ResultDataType = (UInt16)ReturnDataType.TypeID,
                ArgumentCount = (UInt16)ArgumentCount,
            };

            writer.WriteCall(call);
        }
    }
} // eof SOLDATRA.Op.Flow
