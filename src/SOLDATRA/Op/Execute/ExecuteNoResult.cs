/*
 * Executes a named procedure with argcount arguments. It adds nothing to the execute base, so it
 * keeps the base balance.
 */
using SOLDATRA.Op.Abstract;
using SOLDATRA.Op.Execute;
using SOLDATRA.JIT;

namespace SOLDATRA.Op.Execute
{
    [Opcode(OpcodeClass.Variable)]
    public class ExecuteNoResult : ExecuteInstruction
    {
        public ExecuteNoResult(string procname, int argcount = 0) : base(procname, argcount)
        {
        }
    }
} // eof SOLDATRA.Op.Execute
