using System;
using System.Runtime.InteropServices;

namespace SOLDATRA.Interop
{
	/// <summary>
	/// Platform-invoke entry points of the native cursor library: a connection handle is opened,
	/// instruction code is written to it, and result code is read back until no bytes remain.
	/// A missing library surfaces as <see cref="DllNotFoundException"/> on the first call.
	/// </summary>
	internal static class VirtualMachine
	{
		/// <summary>
		/// Opens a virtual machine connection; returns zero on success.
		/// </summary>
		[DllImport(LibrarySettings.LibraryImportName, CallingConvention = CallingConvention.Cdecl)]
		public static extern int VdbOpen(out IntPtr handle);

		[DllImport(LibrarySettings.LibraryImportName, CallingConvention = CallingConvention.Cdecl)]
		public static extern int VdbClose(IntPtr handle);

		/// <summary>
		/// Hands length bytes of instruction code to the connection; returns zero on success.
		/// </summary>
		[DllImport(LibrarySettings.LibraryImportName, CallingConvention = CallingConvention.Cdecl)]
		public static extern int VdbWrite(IntPtr handle, byte[] code, int length);

		/// <summary>
		/// Fills buffer with up to length bytes of result code; validbytes is zero once the result
		/// is complete.
		/// </summary>
		[DllImport(LibrarySettings.LibraryImportName, CallingConvention = CallingConvention.Cdecl)]
		public static extern int VdbRead(IntPtr handle, [Out] byte[] buffer, int length, out int validbytes);

		[DllImport(LibrarySettings.LibraryImportName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
		public static extern int VdbSetTraceOption(string name, int value);

		/// <summary>
		/// Copies pending library log output into buffer; returns the byte count, zero when drained.
		/// </summary>
		[DllImport(LibrarySettings.LibraryImportName, CallingConvention = CallingConvention.Cdecl)]
		public static extern int DbgSpoolerRead([Out] byte[] buffer, int length);
	}
}
