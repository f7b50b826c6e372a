/*
 * Converts the top stack value to ToDataType and keeps the base Balance of 0. Emit writes that
 * type's ID through WriteType with a false second argument.
 */
using System;
using SOLDATRA.Interfaces;
using SOLDATRA.LogicalSchema;

namespace SOLDATRA.Op.Stack
{
	[Opcode(OpcodeClass.Single)]
	internal class ConvertValue : StackInstruction
	{
		private IDataType ToDataType { get; }

		public ConvertValue(IDataType to)
		{
			ToDataType = to;
		}

		protected override string DecorateToString(string result)
		{
			return base.DecorateToString(result) + ToDataType.TypeName;
		}

		public override void Emit(IInstructionWriter writer)
		{
			writer.WriteType(ToDataType.TypeID, false);
		}
	}
}
