/*
 * Marker block with no body; only its block type identifies it.
 */
using SOLDATRA.BlockDevices.Abstract;
using SOLDATRA.PhysicalSchema;

namespace SOLDATRA.BlockDevices.Data
{
	internal class StartingBlock :
		BlockHeader
	{
		public override BlockType Type
			=> BlockType.StartingBlock;
	}
}
