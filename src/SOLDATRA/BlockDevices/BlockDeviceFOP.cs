using System;
using System.IO;
using System.Runtime.InteropServices;
using SOLDATRA.BlockDevices.Abstract;

namespace SOLDATRA.BlockDevices
{
	/// <summary>
	/// File operations between a stream and the buffer of an IO request (managed or native).
	/// </summary>
	internal static class BlockDeviceFOP
	{
		/// <summary>
		/// Reads io.Length bytes from the stream's position into the request's buffer; a stream
		/// that ends early leaves the rest zero. Returns the bytes read.
		/// </summary>
		public static int Read(Stream stream, IOParameters io)
		{
			var buffer = new byte[io.Length];
			int total = 0, count;
			while (total < io.Length && 0 < (count = stream.Read(buffer, total, io.Length - total)))
				total += count;
			Store(io, buffer, 0, io.Length);
			return total;
		}

		/// <summary>
		/// Copies length bytes of data into the request's buffer at offset bytes from its start.
		/// </summary>
		public static void Store(IOParameters io, byte[] data, int offset, int length)
		{
			if (IntPtr.Zero != io.BufferPtr)
				Marshal.Copy(data, 0, IntPtr.Add(io.BufferPtr, offset), length);
			else
				Array.Copy(data, 0, io.Buffer, io.BufferOffset + offset, length);
		}

		public static void ZeroSection(Stream stream, long length)
		{
			stream.Write(new byte[length], 0, (int)length);
		}
	}
}
