/*
 * Variable access that adds one value to the stack (Balance +1). Its operands come entirely from
 * the VariableAccessInstruction Emit.
 */
using System;
using SOLDATRA.Interfaces;
using SOLDATRA.Language.Syntax;
using SOLDATRA.Op.Abstract;
using SOLDATRA.PhysicalSchema;
using SOLDATRA.LogicalSchema;

namespace SOLDATRA.Op.Variables
{
	[Opcode(OpcodeClass.Single)]
	internal class VariableGet : VariableAccessInstruction
	{		
		public override int Balance
		{
			get { return 1; }
		}

		public VariableGet(IVariable variable) :
			base(variable)
		{
			// nothing
		}
	}
}
