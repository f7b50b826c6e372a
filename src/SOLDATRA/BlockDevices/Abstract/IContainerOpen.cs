namespace SOLDATRA.BlockDevices.Abstract
{
	/// <summary>
	/// A container state in which its physical file is open.
	/// </summary>
	public interface IContainerOpen
	{
	}
}
