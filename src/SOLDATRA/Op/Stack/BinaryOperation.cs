/*
 * Combines two stack values into one (Balance -1) using an operator and a data type. The data type
 * must be defined and have a non-zero TypeID, or construction fails with E4199-04. Addition and
 * CompareEqual are shortcuts that supply the matching operator.
 */
using System;
using SOLDATRA.Diagnostics;
using SOLDATRA.Interfaces;
using SOLDATRA.LogicalSchema;
using SOLDATRA.LogicalSchema.Operators;


namespace SOLDATRA.Op.Stack
{
	[Opcode(OpcodeClass.Single)]
	internal class BinaryOperation : StackInstruction
	{
		private readonly IOperator Operator;
		private readonly IDataType DataType;

		public override int Balance
		{
			get { return -1; }
		}

		public BinaryOperation(IOperator op, IDataType dt)
		{
			DataType = dt;
			Operator = op;
			RuntimeChecking.Check((!DataType.IsUndefined) && (DataType.TypeID != 0), "E4199-04: undefined data for binary operator.");
		}

		public static BinaryOperation Addition(IDataType type)
		{
			return new BinaryOperation(new ArithmeticAdditionOperator(), type);
		}

		public static BinaryOperation CompareEqual(IDataType type)
		{
			return new BinaryOperation(new CompareEqualityOperator(), type);
		}

		public override void Emit(IInstructionWriter writer)
		{
			// Only the low 8 bits of TypeID go into the flags; the operator identifier is written
			// as the index.
			writer.WriteFlags((byte)DataType.TypeID);
			writer.WriteIndex((int)Operator.GetIdentifier());
		}

		protected override string DecorateToString(string result)
		{
			return base.DecorateToString(result) + Operator.GetReparseableString();
		}
	}
}
