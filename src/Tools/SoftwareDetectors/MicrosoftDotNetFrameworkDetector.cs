/*
 * Finds an msbuild location, first from the side-by-side installation registry values and
 * otherwise from the framework install root under a fixed version folder. Detect fills _version
 * and _path, which GetExecutable relies on, so Detect must run first. If the side-by-side key
 * exists but holds no version values, Detect throws instead of falling back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace Tools.SoftwareDetectors;

public class MicrosoftDotNetFrameworkDetector : WindowsSoftwareDetector
{
	private string _version;

	private string _path;

	public override string DisplayName => "Microsoft .NET Framework";

	public override string Version => _version;

	public override string ToString()
	{
		return GetType().Name;
	}

	public override bool Detect()
	{
		if (!DetectVisualStudioMsBuild())
		{
			using RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\.NETFramework");
			if (key == null)
			{
				return false;
			}
			string path = (string)key.GetValue("InstallRoot");
			string version = "v4.0.30319";
			key.OpenSubKey(version);
			_version = version;
			_path = Path.Combine(path, version);
		}
		return true;
	}

	public override string GetExecutable(object argument)
	{
		return Path.Combine(_path, "msbuild.exe");
	}

	private bool DetectVisualStudioMsBuild()
	{
		using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Wow6432Node\\Microsoft\\VisualStudio\\SxS\\VS7"))
		{
			if (key == null)
			{
				Trace("visual-studio is not installed.");
				return false;
			}
			Dictionary<int, string> installations = new Dictionary<int, string>();
			// Probes the value names 1.0 through 99.0; with values under 15.0 and 16.0, the keys
			// go in as 15 then 16, and the last key, 16, gives _version 16.0 and the path
			// install\MSBuild\16.0\Bin.
			for (int i = 1; i < 100; i++)
			{
				if (key.GetValue(i + ".0") is string value)
				{
					installations[i] = value;
				}
			}
			if (!installations.Any())
			{
				throw new NotSupportedException("[" + this + "] VisualStudio installation was not found.");
			}
			int latestVersion = installations.Keys.Last();
			_version = $"{latestVersion}.0";
			string path = $"MSBuild\\{_version}\\Bin";
			_path = Path.Combine(installations[latestVersion], path);
			return true;
		}
	}
}
