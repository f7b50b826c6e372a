/*
 * Applies an Operator to one stack value, so Balance stays 0. Emit follows BinaryOperation: the
 * low byte of DataType.TypeID as flags, then the operator identifier as index. Unlike
 * BinaryOperation, the data type is not checked here.
 */
using System;
using SOLDATRA.LogicalSchema;
using SOLDATRA.Interfaces;

namespace SOLDATRA.Op.Stack
{
	[Opcode(OpcodeClass.Single)]
	internal class UnaryOperation : StackInstruction
	{
		public Operator Operator { get; }

		public IDataType DataType { get; }

		public override int Balance
		{
			get { return 0; }
		}

		public UnaryOperation(Operator op, IDataType dt) :
			base()
		{
			this.Operator = op;
			this.DataType = dt;
		}

		public override void Emit(IInstructionWriter writer)
		{
			writer.WriteFlags((byte)DataType.TypeID);
			writer.WriteIndex((int)Operator.GetIdentifier());
		}

		protected override string DecorateToString(string result)
		{
			return base.DecorateToString(result) + Operator.GetReparseableString();
		}
	}
}
