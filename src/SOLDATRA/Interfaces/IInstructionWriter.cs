using SOLDATRA.PhysicalSchema;

namespace SOLDATRA.Interfaces
{
	/// <summary>
	/// Takes the operands of one instruction as its Emit writes them: the flags first, then the
	/// index or the data.
	/// </summary>
	public interface IInstructionWriter
	{
		void WriteFlags(byte flags);
		void WriteIndex(int index);
		void WriteData(byte[] data);
		void WriteType(DataTypeIdentifier dbtypeid, bool commandata);
	}
}
