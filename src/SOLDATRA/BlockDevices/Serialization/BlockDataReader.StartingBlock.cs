using SOLDATRA.BlockDevices.Data;

namespace SOLDATRA.BlockDevices.Serialization
{
	internal partial class BlockDataReader
	{
		/// <summary>
		/// A starting block has nothing after the common block header.
		/// </summary>
		private StartingBlock ReadStartingBlock()
		{
			return new StartingBlock();
		}
	}
}
