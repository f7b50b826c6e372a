/*
 * Executes a named procedure like the no-result form but leaves one result, so its balance is the
 * base balance plus one.
 */
using SOLDATRA.Op.Abstract;
using SOLDATRA.Op.Execute;
using SOLDATRA.JIT;

namespace SOLDATRA.Op.Execute
{
    [Opcode(OpcodeClass.Variable)]
    public class ExecuteWithResult : ExecuteInstruction
    {
        public override int Balance => base.Balance + 1;

        public ExecuteWithResult(string procname, int argcount = 0) : base(procname, argcount)
        {
        }
    }
} // eof SOLDATRA.Op.Execute
