/*
 * Variable access with no stack effect and no operands of its own; its emission comes wholly from
 * VariableAccessInstruction.
 */
using System;
using SOLDATRA.Interfaces;
using SOLDATRA.Language.Syntax;
using SOLDATRA.Op.Abstract;
using SOLDATRA.LogicalSchema;

namespace SOLDATRA.Op.Variables
{
	[Opcode(OpcodeClass.Single)]
	internal class VariableIncrement : VariableAccessInstruction
	{
		public VariableIncrement(IVariable variable) :
			base(variable)
		{
			// nothing
		}		
	}
}
