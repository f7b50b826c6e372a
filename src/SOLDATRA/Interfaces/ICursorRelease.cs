using SOLDATRA.Interfaces;

namespace SOLDATRA.Interfaces
{
	/// <summary>
	/// Engine contract: ICursorRelease.
	/// </summary>
	public interface ICursorRelease
	{
		ICursorAllocate Open { get; }
	}
}
