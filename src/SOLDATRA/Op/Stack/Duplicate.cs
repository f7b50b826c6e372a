/*
 * Operand-free stack instruction with Balance +1; its inherited Emit writes nothing.
 */
using System;
using SOLDATRA.Op.Abstract;
using SOLDATRA.Interfaces;
using SOLDATRA.Language.Syntax;

namespace SOLDATRA.Op.Stack
{
	[Opcode(OpcodeClass.Single)]
	internal class Duplicate : StackInstruction
	{
		public override int Balance
		{
			get { return 1; }
		}

		public Duplicate()
		{
			// nothing
		}
	}
}
