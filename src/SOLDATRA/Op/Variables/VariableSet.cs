/*
 * Variable access with Balance -1: one stack value leaves as the variable is stored. Operands come
 * from the inherited Emit.
 */
using System;
using SOLDATRA.Interfaces;
using SOLDATRA.Language.Syntax;
using SOLDATRA.Op.Abstract;
using SOLDATRA.LogicalSchema;

namespace SOLDATRA.Op.Variables
{
	[Opcode(OpcodeClass.Single)]
	internal class VariableSet : VariableAccessInstruction
	{
		public override int Balance
		{
			get { return -1; }
		}

		public VariableSet(IVariable variable):
			base(variable)
		{
			// nothing
		}
	}
}
