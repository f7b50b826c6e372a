/*
 * Implements the lock-listing command under three names. Parse ignores every token, and
 * ExecuteAsync reads the lock entries from the collection manager and prints them synchronously,
 * returning an already completed task.
 */
using DORLERIA.Collections;
using DORLERIA.Shell.Abstract;
using DORLERIA.Shell.Attributes;
using Common;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DORLERIA.Shell.Model
{
    /// <summary> lists collection-locks. </summary>
    [CommandName("collection-locks","locks","lockinfo")]
    internal class CollectionLocksInstruction : InstructionModelAsync
    {
        /// <summary>  Parse command-tokens into instruction-model instance.  </summary>
        public static CollectionLocksInstruction Parse(IEnumerable<string> tokens)
        {
            return new CollectionLocksInstruction();
        }

        /// <param name="ic">  Managed/protected command-context-abstraction.  </param>
        public override Task ExecuteAsync(IInstructionContext ic)
        {
            var items = ic.Collections.GetLockEntries();
            ic.PrintLockEntries(items);
            // Nothing is awaited, so a finished task is returned directly.
            return Task.FromResult(0);
        }
    }
}
