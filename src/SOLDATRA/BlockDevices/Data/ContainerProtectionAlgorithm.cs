namespace SOLDATRA.BlockDevices.Data
{
	/// <summary>
	/// The cipher scheme of a container's key material.
	/// </summary>
	public enum ContainerProtectionAlgorithm
	{
		P4248 = 1,
	}
}
