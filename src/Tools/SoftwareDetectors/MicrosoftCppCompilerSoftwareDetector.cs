/*
 * Locates the Visual C++ compiler under the directory named by VCINSTALLDIR and picks the x64 or
 * x86 compiler path for the requested kind. Detection and the directory lookup are lazy and
 * cached. When GetExecutable is asked for a kind other than the one last detected, both lazies are
 * replaced so detection runs again. The kind defaults to the bitness of the current process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Common;

namespace Tools.SoftwareDetectors;

public class MicrosoftCppCompilerSoftwareDetector : WindowsSoftwareDetector
{
	private string _version;

	private Lazy<bool> _detected;

	private object _kindrequested;

	private object _kinddetected;

	private Lazy<string> _vsinstalldir;

	private string _toolpath;

	public override string DisplayName => "Visual C++ Compiler";

	public override string Version => _version;

	public string VisualStudioDirectory => _vsinstalldir.Value;

	public string DefaultKind
	{
		get
		{
			if (!Environment.Is64BitProcess)
			{
				return "x86";
			}
			return "x64";
		}
	}

	public MicrosoftCppCompilerSoftwareDetector()
	{
		_kindrequested = DefaultKind;
		Invalidate();
	}

	public override bool Detect()
	{
		return _detected.Value;
	}

	public override string GetExecutable(object kind)
	{
		// A null kind falls back to DefaultKind; a kind that differs from the last detection
		// rebuilds the lazies so that _toolpath matches the request.
		_kindrequested = kind ?? DefaultKind;
		if (_kindrequested != _kinddetected)
		{
			Invalidate();
		}
		if (_detected.Value)
		{
			return Path.Combine(VisualStudioDirectory, _toolpath);
		}
		throw new NotSupportedException("E2067-01: detector [" + GetType().Name + "] did not find an installation.");
	}

	private void Invalidate()
	{
		_detected = new Lazy<bool>(ValidateDetect);
		_vsinstalldir = new Lazy<string>(ValidateInstallationDirectory);
	}

	private IEnumerable<string> EnumerateSearchPath()
	{
		yield return Environment.GetEnvironmentVariable("VCINSTALLDIR");
	}

	/// <summary>
	/// An unset or missing VCINSTALLDIR makes this throw, and the exception surfaces through both
	/// Detect and GetExecutable.
	/// </summary>
	private string ValidateInstallationDirectory()
	{
		foreach (string item in EnumerateSearchPath())
		{
			if (Directory.Exists(item))
			{
				return item;
			}
		}
		throw new NotSupportedException("E2241-05: VisualStudio installation directory not found.");
	}

	private bool ValidateDetect()
	{
		Log.Debug("M2067-04: detecting VisualStudio installation (VCINSTALLDIR) ...");
		string directory = VisualStudioDirectory;
		directory = Path.Combine(directory, "Tools\\MSVC");
		bool found = false;
		// Version folders are sorted in descending string order, so with 14.16.x and 14.29.x
		// present, 14.29.x is tried first; the first name containing two dot-separated numbers
		// followed by a dot is chosen.
		string[] versionDirectories = Enumerable.OrderByDescending(Directory.GetDirectories(directory), (string v) => v).ToArray();
		foreach (string versionDirectory in versionDirectories)
		{
			string fileName = Path.GetFileName(versionDirectory);
			if (new Regex("(\\d+)\\.(\\d+)\\..*").IsMatch(fileName))
			{
				directory = versionDirectory;
				_version = fileName;
				found = true;
				break;
			}
		}
		if (!found)
		{
			throw new NotSupportedException("E2241-06: MSVC compiler was not found in " + directory.Quote() + ".");
		}
		found = false;
		if ("x64".Equals(_kindrequested))
		{
			_toolpath = Path.Combine(directory, "bin\\HostX64\\x64\\cl.exe");
			found = File.Exists(Path.Combine(VisualStudioDirectory, _toolpath));
		}
		else
		{
			_toolpath = Path.Combine(directory, "bin\\HostX86\\x86\\cl.exe");
			found = File.Exists(Path.Combine(VisualStudioDirectory, _toolpath));
		}
		// Records which kind this detection served, so GetExecutable can tell when to invalidate.
		_kinddetected = _kindrequested;
		return found;
	}
}
