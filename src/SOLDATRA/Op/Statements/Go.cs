/*
 * Public Single-class instruction with no operands and no stack effect.
 */
using System;
using SOLDATRA.Diagnostics;
using SOLDATRA.Interfaces;

namespace SOLDATRA.Op.Statements
{
	[Opcode(OpcodeClass.Single)]
	public class Go : Instruction
	{
		public Go() :
			base()
		{
			// nothing
		}
	}
}
