/*
 * Statement instruction that carries an integer Code. After the empty base Emit, Code is written
 * as the index operand.
 */
using System;
using SOLDATRA.Op.Abstract;
using SOLDATRA.Interfaces;

namespace SOLDATRA.Op.Statements
{
	[Opcode(OpcodeClass.Single)]
	internal class Dbcc : StatementInstruction
	{
		public int Code { get; private set; }

		public Dbcc(int code) :
			base()
		{
			this.Code = code;
		}

		public override void Emit(IInstructionWriter writer)
		{
			base.Emit(writer);
			writer.WriteIndex(Code);
		}
	}
}
