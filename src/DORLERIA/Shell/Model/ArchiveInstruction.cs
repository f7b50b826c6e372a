/*
 * Parses the archive instruction's tokens into one output path and a list of input paths. It walks
 * the tokens once with a two-state loop: state 1 reads options and inputs, and state 2 takes the
 * token after "-o" as the output.
 */
using System;
using System.Collections.Generic;
using Common;
using DORLERIA.Shell.Abstract;

namespace DORLERIA.Shell.Model
{
    public partial class ArchiveInstruction : InstructionModelAsync
    {
        public PathSpecModel Output { get; set; }
        public List<PathSpecModel> Inputs { get; set; }

        /// <summary>
        /// Example: "-l", "-o", "out.zip", "a", "b" yields a local output "out.zip" and non-local
        /// inputs a and b. "-o" followed by "-l" makes "-l" the output path. A trailing "-o" leaves
        /// Output null. With no inputs, Inputs stays null. A repeated "-o" overwrites the earlier
        /// output.
        /// </summary>
        public static ArchiveInstruction Parse(IEnumerable<string> tokens)
        {
            var isLocal = false;
            var instruction = new ArchiveInstruction();

            var state = 1; // expect key

            foreach (var t in tokens)
            {
                switch (state)
                {
                    case 1: // expect token
                        // Tokens not starting with "-" are taken in state 1 as input paths and
                        // collected into Inputs.
                        if (t.StartsWith("-") == true)
                        {
                            switch (t)
                            {
                                case "-l":
                                    isLocal = true;
                                    break;

                                case "-o":
                                    state = 2;
                                    break;

                                default:
                                    throw new ArgumentException("E5050-01: option " + t.Quote() + " was not supported.");
                            }
                        }
                        else
                        {
                            if (instruction.Inputs == null)
                            {
                                instruction.Inputs = new List<PathSpecModel>();
                            }

                            instruction.Inputs.Add(new PathSpecModel(t, false));
                        }

                        break;

                    case 2:
                        instruction.Output = new PathSpecModel(t, isLocal);
                        // Clearing the flag means "-l" applies only to the next output, so a later
                        // "-o" without "-l" is non-local.
                        isLocal = false;
                        state = 1;
                        break;

                }
            }

            return instruction;
        }
    }
}
