/*
 * Single-class instruction marked output-only by the attribute's second argument; it has no
 * operands.
 */
using System;
using SOLDATRA.Diagnostics;
using SOLDATRA.Interfaces;

namespace SOLDATRA.Op.Statements
{
	[Opcode(OpcodeClass.Single, true)]
	internal class StatementCompleted: Instruction
	{		
		public StatementCompleted() : 
			base()
		{
			// nothing
		}		
	}
}
