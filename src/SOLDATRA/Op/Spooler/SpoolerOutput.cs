/*
 * Removes as many stack values as the spooler has fields, e.g. three fields give Balance -3. The
 * listing appends that count.
 */
using System;
using SOLDATRA.Op.Abstract;
using SOLDATRA.Interfaces;
using SOLDATRA.Language.Syntax;

namespace SOLDATRA.Op.Spooler
{
	[Opcode(OpcodeClass.Single)]
	internal class SpoolerOutput : SpoolerSubsequentInstruction
	{
		public override int Balance
		{
			get { return - Open.Fields.Length; }
		}

		public SpoolerOutput(SpoolerCreate open) :
			base(open)
		{
			// nothing
		}

		protected override string DecorateToString(string result)
		{
			return base.DecorateToString(result) + " " + Open.Fields.Length;
		}
	}
}
