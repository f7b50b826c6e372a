/*
 * Double-class spooler instruction that reads one field and adds one stack value. After the
 * inherited spooler index it writes FieldID as four BitConverter bytes, in the machine's byte
 * order.
 */
using System;
using SOLDATRA.Op.Abstract;
using SOLDATRA.Interfaces;
using SOLDATRA.Language.Syntax;

namespace SOLDATRA.Op.Spooler
{
	[Opcode(OpcodeClass.Double)]
	internal class SpoolerGetField : SpoolerSubsequentInstruction
	{
		public override int Balance
		{
			get { return 1; }
		}

		public int FieldID { get; }

		public SpoolerGetField(SpoolerCreate open, int fieldid) :
			base(open)
		{
			FieldID = fieldid;
		}

		protected override string DecorateToString(string result)
		{
			return base.DecorateToString(result) + " " + FieldID;
		}

		public override void Emit(IInstructionWriter writer)
		{
			base.Emit(writer);
			writer.WriteData(BitConverter.GetBytes(FieldID));
		}
	}
}
