/*
 * Operand-free Single-class instruction that keeps the base Balance of 0 and the empty Emit.
 */
using System;
using SOLDATRA.Diagnostics;
using SOLDATRA.Op.Abstract;
using SOLDATRA.Interfaces;

namespace SOLDATRA.Op.Statements
{
	[Opcode(OpcodeClass.Single)]
	internal class RaiseError : Instruction
	{
		public RaiseError():
			base()
		{
			// nothing
		}
	}
}
