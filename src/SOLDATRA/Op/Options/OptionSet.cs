using SOLDATRA.Op.Load;
using SOLDATRA.JIT;

namespace SOLDATRA.Op.Options
{
    /// <summary>
    /// Opcode to set an options
    /// </summary>
    /// 
    /// <example>
    /// * - the program loads the name of the option
    /// * - the program then loads the value of the option
    /// * - OPT_SET
    /// </example>
    [Opcode(OpcodeClass.Single, false)]
    class OptionSet : Instruction
    {
        /// <summary>
        /// Pops both the option name and the option value.
        /// </summary>
        public override int Balance => -2;

        /// <summary>
        /// Loads the name first and then the value, matching the order OPT_SET expects on the
        /// stack.
        /// </summary>
        public static Instruction[] Create(string optname, string optvalue)
        {
            return new Instruction[]
                {
                    new LoadString(optname),
                    new LoadString(optvalue),
                    new OptionSet()
                };
        }
    }
} // eof SOLDATRA.Op.Options
