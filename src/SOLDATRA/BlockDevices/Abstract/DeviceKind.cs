namespace SOLDATRA.BlockDevices.Abstract
{
	/// <summary>
	/// What a container file holds: DATA is kept in the container, TEMP lives only while open.
	/// </summary>
	public enum DeviceKind
	{
		DATA = 0,
		TEMP = 1,
	}
}
