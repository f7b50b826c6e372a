namespace SOLDATRA.JIT
{
	/// <summary>
	/// A writer that takes operands as variable-length integers instead of packed data blocks.
	/// </summary>
	public interface IInstructionWriterNB
	{
		void WriteVarInteger(long value);
	}
}
