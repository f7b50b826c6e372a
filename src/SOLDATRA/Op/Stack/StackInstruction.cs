/*
 * Abstract base for the stack instructions; it adds no state or behaviour.
 */
namespace SOLDATRA.Op.Stack
{
	internal abstract class StackInstruction : Instruction
	{
		protected StackInstruction():
			base()
		{
			// nothing
		}
	}
}
