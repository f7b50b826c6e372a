using System.IO;
using System.Runtime.InteropServices;
using SOLDATRA.BlockDevices.Abstract;

namespace SOLDATRA.BlockDevices
{
	/// <summary>
	/// A container file that lives in memory while it is open and is never written to the
	/// container.
	/// </summary>
	public class TemporaryBlockDeviceFile : BlockDeviceFile
	{
		private readonly MemoryStream _content = new MemoryStream();

		public override long FileSize => _content.Length;

		public TemporaryBlockDeviceFile(BlockDeviceContainer container, string name, int fileindex)
			: base(container, name, fileindex, DeviceKind.TEMP)
		{
		}

		public override int Read(IOParameters io)
		{
			lock (_content)
			{
				if (_content.Length <= io.FileOffset) return 0;
				_content.Position = io.FileOffset;
				return BlockDeviceFOP.Read(_content, io);
			}
		}

		public override void Write(IOParameters io)
		{
			var data = new byte[io.Length];
			if (System.IntPtr.Zero != io.BufferPtr) Marshal.Copy(io.BufferPtr, data, 0, io.Length);
			else System.Array.Copy(io.Buffer, io.BufferOffset, data, 0, io.Length);
			lock (_content)
			{
				_content.Position = io.FileOffset;
				_content.Write(data, 0, data.Length);
			}
		}

		public override void Clear()
		{
			lock (_content) _content.SetLength(0);
		}
	}
}
