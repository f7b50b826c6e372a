/*
 * Calls a built-in function identified by its ID. The argument count is taken from the call's
 * argument list and packed into the flags byte, and the function ID is written as the index.
 */
using SOLDATRA.Diagnostics;
using SOLDATRA.Interfaces;
using SOLDATRA.JIT;
using SOLDATRA.LogicalSchema;
using SOLDATRA.Op.Flow;

namespace SOLDATRA.Op.Flow
{
    [Opcode(OpcodeClass.Single, false)]
    class Call : FlowInstruction
    {
        public int ArgumentCount => Function.Arguments.Count;

        /// <summary>
        /// Pops every argument and pushes one result, so three arguments give a balance of -2.
        /// </summary>
        public override int Balance => 1 - ArgumentCount;

        public Language.Functions.FunctionCall Function { get; }

        public Call(Language.Functions.FunctionCall call) : base()
        {
            this.Function = call;
        }

        protected override string DecorateToString(string result)
        {
            return base.DecorateToString(result) + Function.FunctionName;
        }

        public override void Emit(IInstructionWriter writer)
        {
            // The count must stay below 128 to pass this check, so 130 arguments fail here.
            // CallVarg's check allows up to 4095.
            RuntimeChecking.Check((ArgumentCount < 128), "E4238-07: call argument count exceeded.");

            writer.WriteFlags((byte)ArgumentCount);
            writer.WriteIndex((int)Function.ID);
        }
    }
} // eof SOLDATRA.Op.Flow
