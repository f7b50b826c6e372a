using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;

using Common;

using SOLDATRA.BlockDevices.Abstract;

namespace SOLDATRA.BlockDevices
{
	/// <summary>
	/// The native library's way into the block-device containers: a table of four callbacks
	/// (open, read, write and close of a container file, in this order; the library's
	/// vdb_block_device_bridge) whose address <see cref="BlockDeviceManager.MapDirectory"/> hands
	/// to the library with the container key. Reads and writes go through the file's Read and
	/// Write with <see cref="IOParameters.BufferPtr"/> at the library's buffer.
	/// </summary>
	internal static class BlockDeviceBridge
	{
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate int OpenFunction([MarshalAs(UnmanagedType.LPStr)] string containerkey, [MarshalAs(UnmanagedType.LPStr)] string filename);

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate int TransferFunction(int handle, long offset, IntPtr buffer, int length);

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate int CloseFunction(int handle);

		private static readonly ConcurrentDictionary<int, BlockDeviceFile> _files = new ConcurrentDictionary<int, BlockDeviceFile>();

		// The delegates stay referenced for the life of the process, as the library keeps their
		// addresses.
		private static readonly OpenFunction _open = Open;
		private static readonly TransferFunction _read = Read;
		private static readonly TransferFunction _write = Write;
		private static readonly CloseFunction _close = Close;

		private static readonly Lazy<IntPtr> _table = new Lazy<IntPtr>(() =>
		{
			var table = Marshal.AllocHGlobal(4 * IntPtr.Size);
			Marshal.WriteIntPtr(table, 0 * IntPtr.Size, Marshal.GetFunctionPointerForDelegate(_open));
			Marshal.WriteIntPtr(table, 1 * IntPtr.Size, Marshal.GetFunctionPointerForDelegate(_read));
			Marshal.WriteIntPtr(table, 2 * IntPtr.Size, Marshal.GetFunctionPointerForDelegate(_write));
			Marshal.WriteIntPtr(table, 3 * IntPtr.Size, Marshal.GetFunctionPointerForDelegate(_close));
			return table;
		});

		/// <summary>
		/// The address of the callback table.
		/// </summary>
		public static IntPtr Address => _table.Value;

		/// <summary>
		/// Opens (creating it if new) the file of the container with the given key; returns its
		/// handle, or 0 when the container is unknown or the open fails.
		/// </summary>
		private static int Open(string containerkey, string filename)
		{
			try
			{
				var container = BlockDeviceManager.Instance.FindContainer(containerkey);
				if (container == null)
				{
					Log.Warning("W4225-21: block device container {0} was not found.", containerkey);
					return 0;
				}
				var file = container.Open(filename);
				_files[file.HandleNumber] = file;
				return file.HandleNumber;
			}
			catch (Exception ex)
			{
				Log.Warning("W4225-22: block device file {0} open failed: {1}", filename, ex.Message);
				return 0;
			}
		}

		/// <summary>
		/// Reads into the library's buffer; returns the bytes read, or -1.
		/// </summary>
		private static int Read(int handle, long offset, IntPtr buffer, int length)
		{
			try
			{
				return _files[handle].Read(new IOParameters { FileOffset = offset, Length = length, BufferPtr = buffer });
			}
			catch (Exception ex)
			{
				Log.Warning("W4225-23: block device read failed: {0}", ex.Message);
				return -1;
			}
		}

		/// <summary>
		/// Writes from the library's buffer; returns 0, or -1.
		/// </summary>
		private static int Write(int handle, long offset, IntPtr buffer, int length)
		{
			try
			{
				_files[handle].Write(new IOParameters { FileOffset = offset, Length = length, BufferPtr = buffer });
				return 0;
			}
			catch (Exception ex)
			{
				Log.Warning("W4225-24: block device write failed: {0}", ex.Message);
				return -1;
			}
		}

		private static int Close(int handle)
		{
			try
			{
				if (_files.TryRemove(handle, out var file)) file.Close();
				return 0;
			}
			catch (Exception ex)
			{
				Log.Warning("W4225-25: block device close failed: {0}", ex.Message);
				return -1;
			}
		}
	}
}
