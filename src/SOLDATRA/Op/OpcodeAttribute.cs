/*
 * Marks an instruction class with its opcode class and an output-only flag; HasData is true for
 * every class except Single.
 */
using System;
using SOLDATRA.Interop;

namespace SOLDATRA.Op
{
    public class OpcodeAttribute : Attribute
    {
        public OpcodeClass Class { get; }

        /// <summary>
        /// ID is not stored: each read asks InstructionFactory for the code of InstructionType, so
        /// InstructionType must be set before ID is read.
        /// </summary>
        public InstructionCode ID
        {
            get { return InstructionFactory.GetInstructionCode(InstructionType); }
        }

        /// <summary>
        /// The instruction class this attribute marks, recorded when InstructionFactory reads it.
        /// </summary>
        internal Type InstructionType { get; set; }

        public bool HasData
        {
            get { return (Class != OpcodeClass.Single); }
        }

        public bool OutputOnly { get; }

        public OpcodeAttribute(OpcodeClass cls = OpcodeClass.Single, bool outputonly = false)
        {
            Class = cls;
            OutputOnly = outputonly;
        }
    }
}
