using Common;
using Common.Segmentation;
using SOLDATRA.BlockDevices.Data;

namespace SOLDATRA.BlockDevices
{
	/// <summary>
	/// Where the bytes of one container file are: each data block covers [LBA, LBALimit), and a
	/// later block replaces what it overlaps of earlier ones.
	/// </summary>
	public class BlockDeviceSegmentMap : SegmentMap<DataBlock>
	{
		public void Insert(DataBlock block)
		{
			Write(block.LBA, block.Length, block.TS, block);
		}

		public string ToDebugString() => Read(0, Limit).ToDebugString();
	}
}
