/*
 * Writes a browser emulation value for the current process into the current user's registry
 * feature-control key, with the executable's file name as the value name. Any failure, including a
 * key that cannot be created, is logged as a warning rather than thrown, so callers cannot tell
 * whether the value was written.
 */
using System;
using System.Diagnostics;
using System.IO;
using Common;
using Microsoft.Win32;

namespace Tools.SoftwareDetectors;

public static class BrowserVersionConfigurator
{
	public static void SetBrowserVersion(int version)
	{
		try
		{
			string processFile = Process.GetCurrentProcess().MainModule.FileName;
			RegistryKey registryKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default);
			string fileName = Path.GetFileName(processFile);
			string emulationKeyName = "Software\\Microsoft\\Internet Explorer\\Main\\FeatureControl\\FEATURE_BROWSER_EMULATION";
			RegistryKey emulationKey = registryKey.CreateSubKey(emulationKeyName) ?? throw new Exception("[BrowserVersionConfigurator] is unable to modify registry key " + emulationKeyName.Quote() + ".");
			emulationKey.SetValue(fileName, version);
		}
		catch (Exception ex)
		{
			Log.Create(LogSeverity.none).WithSeverity(LogSeverity.warning).WithHeader("Failed to configure IE browser version:" + "\n" + "{0}", ex.ToSummaryString())
				.Submit();
		}
	}
}
