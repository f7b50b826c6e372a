namespace SOLDATRA.BlockDevices.Protection
{
	/// <summary>
	/// The state of a container protection entry; an entry starts Initial.
	/// </summary>
	public enum ProtectionStatus
	{
		Initial = 0,
	}
}
