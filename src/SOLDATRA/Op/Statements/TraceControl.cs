/*
 * Operand-free Single-class instruction that keeps the base Balance of 0 and the empty base Emit.
 */
using System;
using SOLDATRA.Diagnostics;
using SOLDATRA.Op.Abstract;
using SOLDATRA.Op;
using SOLDATRA.Interfaces;


namespace SOLDATRA.Op.Statements
{
	[Opcode(OpcodeClass.Single)]
	internal class TraceControl:Instruction
	{
		public TraceControl() : 
			base()
		{
			// nothing
		}
	}
}
