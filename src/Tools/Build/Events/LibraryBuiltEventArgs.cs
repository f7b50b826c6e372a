/*
 * Carries a built library's specific path, install file and version as public fields.
 */
using System;

namespace Tools.Build.Events;

public class LibraryBuiltEventArgs : EventArgs
{
	public string SpecificPath;

	public string InstallFile;

	public Version Version;
}
