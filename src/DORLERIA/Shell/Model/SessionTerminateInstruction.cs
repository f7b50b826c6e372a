/*
 * Handles the exit and quit commands: Parse ignores every token, and Execute only sets the
 * context's WasTerminated flag.
 */
using System.Collections.Generic;

using DORLERIA.Shell.Attributes;

using DORLERIA.Shell.Abstract;

using Common;

namespace DORLERIA.Shell.Model
{
    [CommandName("exit", "quit")]
    class SessionTerminateInstruction : InstructionModel
    {
        public static SessionTerminateInstruction Parse ( IEnumerable<string> tokens )
        {
            return new SessionTerminateInstruction();
        }
        public override void Execute ( IInstructionContext ic )
        {
            ic.WasTerminated = true;
        }
    }
}
