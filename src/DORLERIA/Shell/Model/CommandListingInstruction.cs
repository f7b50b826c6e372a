/*
 * Prints every registered command name, sorted by name, with the name of the type that declares
 * its registered member, as one block of text.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

using DORLERIA.Shell.Abstract;
using DORLERIA.Shell.Attributes;
using DORLERIA.Shell.Commands;

using Common;



namespace DORLERIA.Shell.Model
{
    [CommandName("command-listing", "cl")]
    class CommandListingInstruction : InstructionModel
    {
        #region InstructionModel : Abstract Implementation

        /// <summary>
        /// The arguments are ignored, so any tokens are accepted.
        /// </summary>
        public static CommandListingInstruction Parse(IEnumerable<string> token)
        {
            return new CommandListingInstruction();
        }

        public override void Execute(IInstructionContext sc)
        {
            var result = new StringBuilder();

            result.AppendLine("-- command-listing:");
            foreach (var attr in CommandParser.CommandMap.OrderBy(p => p.Key))
            {
                // Names are left-aligned in a 30-character column so the arrows line up.
                result.AppendFormat("  {0,-30} -> {1}", attr.Key, attr.Value.DeclaringType.Name);
                result.AppendLine();
            }

            sc.Print(result.ToString());
        }
        #endregion
    }
}
