/*
 * Statement instruction whose Commit choice goes out as the flags byte: 1 when true, 0 when false,
 * after the empty base Emit.
 */
using System;
using SOLDATRA.Op.Abstract;
using SOLDATRA.Interfaces;

namespace SOLDATRA.Op.Statements
{
	[Opcode(OpcodeClass.Single)]
	internal class TransactionComplete : StatementInstruction
	{
		public bool Commit { get; private set; }

		public TransactionComplete(bool commit) :
			base()
		{
			this.Commit = commit;
		}

		public override void Emit(IInstructionWriter writer)
		{
			base.Emit(writer);
			writer.WriteFlags((byte)(Commit?1:0));
		}
	}
}
