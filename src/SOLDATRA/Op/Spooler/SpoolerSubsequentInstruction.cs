/*
 * Base for spooler instructions tied to a SpoolerCreate, which must not be null. Emit writes that
 * spooler's StackIndex, and the listing shows its Address in hex, e.g. 26 as S[001A].
 */
using System;
using SOLDATRA.Interfaces;
using SOLDATRA.Op.Abstract;

namespace SOLDATRA.Op.Spooler
{
	internal abstract class SpoolerSubsequentInstruction : SpoolerInstruction
	{
		public SpoolerCreate Open { get; protected set; }

		public SpoolerSubsequentInstruction(SpoolerCreate open) :
			base()
		{
			if (open == null) throw new ArgumentNullException();
			Open = open;
		}

		public override void Emit(IInstructionWriter writer)
		{
			writer.WriteIndex(Open.StackIndex);
		}

		protected override string DecorateToString(string result)
		{
			return result + "S[" + Open.Address.ToString("X4") + "]" ;
		}
	}
}
