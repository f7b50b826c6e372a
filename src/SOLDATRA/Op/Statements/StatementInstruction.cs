/*
 * Abstract base for the statement instructions; it adds nothing to Instruction.
 */
using SOLDATRA.Op.Abstract;


namespace SOLDATRA.Op.Statements
{
	internal abstract class StatementInstruction : Instruction
	{
		protected StatementInstruction()
		{
			// nothing
		}
	}
}
