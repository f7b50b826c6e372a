using System;

namespace SOLDATRA.BlockDevices.Abstract
{
	/// <summary>
	/// One read or write of a container file: Length bytes at FileOffset, from or into Buffer
	/// (at BufferOffset) or, when set, the native memory at BufferPtr.
	/// </summary>
	public class IOParameters
	{
		public long FileOffset;
		public int Length;
		public byte[] Buffer;
		public int BufferOffset;
		public IntPtr BufferPtr = IntPtr.Zero;
	}
}
