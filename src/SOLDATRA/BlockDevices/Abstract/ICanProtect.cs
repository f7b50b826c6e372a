namespace SOLDATRA.BlockDevices.Abstract
{
	/// <summary>
	/// A container state in which protection may be added.
	/// </summary>
	public interface ICanProtect
	{
	}
}
