/*
 * Header of a file data block: the owning file index, the logical range it covers, its stored
 * length and a timestamp.
 */
using SOLDATRA.BlockDevices.Abstract;
using SOLDATRA.PhysicalSchema;

namespace SOLDATRA.BlockDevices.Data
{
	public class DataBlock :
		BlockHeader
	{
		public int FileIndex;
		public int Length;
		public long LBA;
		/// <summary>
		/// Exclusive end of the covered range; for example, LBA 0x1000 with Length 0x200 gives
		/// 0x1200.
		/// </summary>
		public long LBALimit
			=> (this.LBA + this.Length);

		public int OnDiskLength;
		public long TS;

		public static int EncodedByteSize = 20;

		public override BlockType Type
			=> BlockType.FileData;

		public DataBlock()
		{
		}

		public override string ToString()
		{
			return (
				"DATA("
				+ this.FileIndex.ToString() + ", @" + this.CP.ToString("X8") + ", " + this.LBA.ToString("X8") + ", " + this.Length.ToString("X").PadLeft(6, '_')
				+ ")");
		}

	}
}
