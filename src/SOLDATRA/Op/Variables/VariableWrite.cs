/*
 * Sets a variable to an integer constant, with no stack effect.
 */
using System;
using SOLDATRA.Interfaces;
using SOLDATRA.Language.Syntax;
using SOLDATRA.LogicalSchema;
using SOLDATRA.Op.Abstract;
using SOLDATRA.PhysicalSchema;

namespace SOLDATRA.Op.Variables
{
	[Opcode(OpcodeClass.Single)]
	internal class VariableWrite : VariableAccessInstruction
	{
		public int Value { get; }

		public VariableWrite(IVariable variable, int value) :
			base(variable)
		{
			Value = value;
		}
		
		protected override string DecorateToString(string result)
		{
			return (base.DecorateToString(result) + " := " + Value);
		}

		public override void Emit(IInstructionWriter writer)
		{
			// Value goes into the flags byte before the inherited variable operands, so only its
			// low 8 bits survive, e.g. 300 becomes 44.
			writer.WriteFlags((byte)Value);
			base.Emit(writer);
		}
	}
}
