/*
 * Base for instructions that call a named procedure with a fixed number of arguments. Balance
 * removes those arguments from the stack. Emit writes the count as the flags byte and then the
 * UTF-8 name.
 */
using System;
using System.Text;
using SOLDATRA.Interfaces;

namespace SOLDATRA.Op.Abstract
{
    public abstract class ExecuteInstruction : Instruction
    {
        private readonly int _argcount;
        private readonly string _procname;

        /// <summary>
        /// A call with 3 arguments gives a Balance of -3.
        /// </summary>
        public override int Balance { get { return -_argcount; } }

        protected ExecuteInstruction(string procname, int argcount)
        {
            _argcount = argcount;
            _procname = procname;
        }

        protected override string DecorateToString(string result)
        {
            return base.DecorateToString(result) + _procname + " (" + _argcount.ToString() + ")";
        }

        public override void Emit(IInstructionWriter writer)
        {
            // The count travels in the flags field, so a count at or above FlagsLimit throws
            // before anything is written.
            if (_argcount >= InstructionFormat.FlagsLimit)
                throw new Exception("E2138-12: execute argument count limit 16 exceeded.");
            writer.WriteFlags((byte)_argcount);
            writer.WriteData(Encoding.UTF8.GetBytes(_procname));
        }
    }
}
