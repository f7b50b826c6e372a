/*
 * Operand-free statement instruction with no stack effect; both Balance and Emit are inherited.
 */
using System;
using SOLDATRA.Op.Abstract;
using SOLDATRA.Interfaces;

namespace SOLDATRA.Op.Statements
{
	[Opcode(OpcodeClass.Single)]
	internal class TransactionBegin : StatementInstruction
	{
		public TransactionBegin():
			base()
		{
			// nothing
		}
	}
}
