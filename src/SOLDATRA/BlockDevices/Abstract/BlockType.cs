namespace SOLDATRA.BlockDevices.Abstract
{
	/// <summary>
	/// The kind of a container block, written as its first byte.
	/// </summary>
	public enum BlockType : byte
	{
		None = 0,
		StartingBlock = 1,
		ProtectionKey = 2,
		ProtectionVerifier = 3,
		FileHeader = 4,
		FileData = 5,
	}
}
