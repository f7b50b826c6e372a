/*
 * Instruction that accepts and ignores any tokens and does nothing when executed.
 */
using DORLERIA.Shell.Abstract;
using System.Collections.Generic;

namespace DORLERIA.Shell.Model
{
    class NoOperationModel : InstructionModel
    {
        public static NoOperationModel Parse(IEnumerable<string> tokens) => new NoOperationModel();

        public override void Execute(IInstructionContext ic)
        {
        }
    }
}
