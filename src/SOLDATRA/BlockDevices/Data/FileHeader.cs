/*
 * Header block that introduces a file by index and name. Its device kind is not written in the
 * body but travels in the block's flag byte.
 */
using SOLDATRA.BlockDevices.Abstract;
using SOLDATRA.PhysicalSchema;

namespace SOLDATRA.BlockDevices.Data
{
	public class FileHeader :
		BlockHeader
	{
		public int FileIndex;
		public string FileName;
		public DeviceKind Characteristic;

		public override BlockType Type
			=> BlockType.FileHeader;

		public FileHeader()
		{
		}

		public FileHeader(int fileindex, string filename, DeviceKind character)
			:
			this()
		{
			this.FileName = filename;
			this.FileIndex = fileindex;
			this.Characteristic = character;
		}

		public override string ToString()
		{
			return ("FILE(" + this.FileIndex + ", " + this.FileName + ")");
		}

		/// <summary>
		/// The flag byte reported for this block is always the device kind, whatever is stored in
		/// the base field.
		/// </summary>
		protected override byte GetFlags()
		{
			return ((byte) this.Characteristic);
		}

		protected override void SetFlags(byte flags)
		{
			base.SetFlags(flags);
			// Keeps Characteristic in step when a reader or caller sets Flags.
			this.Characteristic = (DeviceKind) flags;
		}
	}
}
