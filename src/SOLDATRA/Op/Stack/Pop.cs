/*
 * Operand-free stack instruction with Balance -1; its Emit writes nothing.
 */
using System;
using SOLDATRA.Interfaces;

namespace SOLDATRA.Op.Stack
{
	[Opcode(OpcodeClass.Single)]
	internal class Pop : StackInstruction
	{
		public override int Balance
		{
			get { return -1; }
		}

		public Pop()
		{
			// nothing
		}		
	}
}
