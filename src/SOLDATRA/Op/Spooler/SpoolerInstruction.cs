/*
 * Abstract base for the spooler instructions; it adds nothing to Instruction.
 */
using SOLDATRA.Op.Spooler;
using SOLDATRA.Op.Abstract;

namespace SOLDATRA.Op.Spooler
{
	internal abstract class SpoolerInstruction : Instruction
	{
		protected SpoolerInstruction() :
			base()
		{
			// nothing
		}
	}
}
