using System;
using System.Linq;
using SOLDATRA.BlockDevices.Abstract;

namespace SOLDATRA.BlockDevices
{
	/// <summary>
	/// A container file kept in the container: writes append data blocks, and reads follow the
	/// segment map to the blocks that hold each range; ranges never written read as zeros.
	/// </summary>
	public class PersistentBlockDeviceFile : BlockDeviceFile
	{
		public BlockDeviceSegmentMap Map { get; } = new BlockDeviceSegmentMap();

		public override long FileSize => Map.Limit;

		public PersistentBlockDeviceFile(BlockDeviceContainer container, string name, int fileindex, DeviceKind character)
			: base(container, name, fileindex, character)
		{
		}

		/// <summary>
		/// Reads up to the end of the file; returns the bytes read.
		/// </summary>
		public override int Read(IOParameters io)
		{
			long limit = Math.Min(io.FileOffset + io.Length, FileSize);
			if (limit <= io.FileOffset) return 0;
			foreach (var piece in Map.Read(io.FileOffset, limit - io.FileOffset).ToList())
			{
				int offset = (int)(piece.FileOffset - io.FileOffset);
				var part = new IOParameters { FileOffset = piece.FileOffset, Length = (int)piece.Length, Buffer = new byte[piece.Length] };
				if (piece.Content != null) Container.Read(this, part, piece.Content);
				BlockDeviceFOP.Store(io, part.Buffer, offset, part.Length);
			}
			return (int)(limit - io.FileOffset);
		}

		public override void Write(IOParameters io)
		{
			var block = Container.Write(this, io);
			Map.Insert(block);
		}

		public override void Clear()
		{
			Map.Clear();
		}
	}
}
