/*
 * Reports the running platform and processor architecture as short names, and SpecificPath joins
 * them as "os/arch", such as "windows/x64". On Unix the architecture comes from running uname -m
 * and caching its trimmed output; elsewhere it comes from whether the process is 64-bit. A
 * platform that is neither Windows nor Unix reports "unknown" as its OS name.
 */
using System;
using System.IO;

namespace Common
{
	public static class OperatingSystemDetector
	{
		/// <summary>
		/// Lazy, so the external process runs at most once, on first use.
		/// </summary>
		static readonly Lazy<string> _processorarchitecture = new Lazy<string>(GetProcessorArchitecture);

		public static bool IsUnix => GetIsUnix();

		public static bool IsWindows => GetIsWindows();

		/// <summary>
		/// Every Unix platform is reported as "linux".
		/// </summary>
		public static string SpecificOSName => IsWindows ? "windows" : IsUnix ? "linux" : "unknown";

		/// <summary>
		/// On platforms other than Unix, the bitness of the process decides, not that of the
		/// machine.
		/// </summary>
		public static string ProcessorArchitectureName => IsUnix ? _processorarchitecture.Value : Environment.Is64BitProcess ? "x64" : "x86";

		public static string SpecificPath => SpecificOSName + "/" + ProcessorArchitectureName;

		static bool GetIsUnix()
		{
			var value = Environment.OSVersion.Platform == PlatformID.Unix;
			return value;
		}


		static bool GetIsWindows()
		{
			switch( Environment.OSVersion.Platform )
			{
				case PlatformID.Win32NT:
				case PlatformID.Win32S:
				case PlatformID.Win32Windows:
				case PlatformID.WinCE:
				case PlatformID.Xbox:				return true;

				default:							return false;
			}
		}
		
		
		static string GetProcessorArchitecture ()
		{
			string value = null;


			try
			{
				using( var runner = new RedirectingProcessRunner() )
				{
					runner.FileName = "uname";
					runner.Arguments = "-m";
					runner.Start();
					runner.Wait();
					using( var reader = new StreamReader(runner.Output) )
					{
						value = reader.ReadToEnd().Trim();
					}
				}
			}
			catch( Exception e)
			{
				Log.CreateWarning()
					.WithHeader("E3250-08: OS processor architecture (MONO) was not detected:\n" + e.ToSummaryString())
					.WithExceptionData(e)
					.Submit();
			}


			// A failed uname run is logged as a warning and yields "undetermined", which the lazy
			// value then keeps for the life of the process.
			return value ?? "undetermined";
		}
	}
}
