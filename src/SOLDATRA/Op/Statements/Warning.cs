/*
 * Single-class instruction with Balance -1, so it takes one value off the stack; it writes no
 * operands of its own.
 */
using System;
using SOLDATRA.Diagnostics;
using SOLDATRA.Op.Abstract;
using SOLDATRA.Op;
using SOLDATRA.LogicalSchema;
using SOLDATRA.Interfaces;


namespace SOLDATRA.Op.Statements
{
	[Opcode(OpcodeClass.Single)]
	internal class Warning : Instruction
	{
		public override int Balance
		{
			get { return -1; }
		}

		public Warning():
			base()
		{
			// nothing
		}
	}
}
