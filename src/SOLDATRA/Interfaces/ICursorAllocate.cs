using SOLDATRA.Interfaces;

namespace SOLDATRA.Interfaces
{
	/// <summary>
	/// Engine contract: ICursorAllocate.
	/// </summary>
	public interface ICursorAllocate
	{
		int StackIndex { get; set; }
		int Slot { get; set; }
		void Emit(IInstructionWriter writer);
	}
}
