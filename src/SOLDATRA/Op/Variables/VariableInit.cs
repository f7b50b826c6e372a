/*
 * Declares a variable and adds one stack value (Balance +1). BytesReserved is the type's fixed
 * part plus its maximum length, e.g. 2 + 50 gives 52. Emit writes the type ID, marked by whether
 * the variable is an IParameter, and then the reserved byte count as index. The listing pads the
 * name to 30 characters and the type name to 20, right-aligns the byte count in 12, and ends with
 * the variable's class in brackets.
 */
using System;
using SOLDATRA.Interfaces;
using SOLDATRA.Language.Syntax;
using SOLDATRA.LogicalSchema;
using SOLDATRA.Op.Abstract;

namespace SOLDATRA.Op.Variables
{
	[Opcode(OpcodeClass.Single)]
	internal class VariableInit : VariableInstruction
	{
		public IDataType DataType { get; }

		public int BytesReserved { get; }

		public override int Balance
		{
			get { return 1; }
		}

		public VariableInit(IVariable v) :
			base(v)
		{
			DataType = Variable.DataType;
			BytesReserved = DataType.FixedPartLength + DataType.MaximumLength;
		}

		protected override string DecorateToString(string result)
		{
			var suffix = Variable.Name.PadRight(30) + Variable.DataType.TypeName.PadRight(20);
			suffix += (BytesReserved + " bytes").PadLeft(12);
			suffix += "[" + Variable.GetType().Name + "]";
			return (base.DecorateToString(result) + suffix);
		}

		public override void Emit(IInstructionWriter writer)
		{
			writer.WriteType(DataType.TypeID, Variable is IParameter);
			writer.WriteIndex(BytesReserved);
		}
	}
}
