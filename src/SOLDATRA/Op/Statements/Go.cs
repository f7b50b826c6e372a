using System;
using SOLDATRA.Diagnostics;
using SOLDATRA.Sql.Server.Managed.Interop;
using SOLDATRA.Interfaces;

namespace SOLDATRA.Op.Statements
{
	/// <summary>
	/// Public, unlike most instructions, and writes no operands.
	/// </summary>
	[Opcode(OpcodeClass.Single)]
	public class Go : Instruction
	{
		public Go() :
			base()
		{
			// nothing
		}
	}
}
