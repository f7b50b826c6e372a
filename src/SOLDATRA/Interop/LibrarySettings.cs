/*
 * Holds fixed deployment settings for the native library: its import file name, where its source
 * is distributed and built from, and the version it must have.
 */
using System;

namespace SOLDATRA.Interop
{
	public static class LibrarySettings
	{
		public const string LibraryImportName = "libdb.dll";
		/// <summary>
		/// The installed file carries the same name as the import.
		/// </summary>
		public static string InstallFileName => LibraryImportName;
		
		public const bool IsInstallationSupported = true;
		public static string LibrarySourceDistributionURL = "https://bralera.example/download/libdb";

		public const string LibraryProjectFileName = "SOLDATRA.CursorLibrary.vcxproj";
		public static string LibrarySourceProjectRelativeURL = "Source/SOLDATRA/CursorLibrary";

		// deployment metadata: required version of attached library
		public readonly static Version LibraryVersionRequired = new Version(1, 5, 5135, 39);
	}
}
