/*
 * Finds a native library that matches this process's platform and bitness and at least the
 * required version, and installs it when needed. Detect steps through states in order: it checks
 * the installation directory, then copies a candidate from the OS-specific subdirectory, then asks
 * Builder to build the library. A successful copy or build resets the walk so that the
 * installation directory is checked again. Version checks read the version data embedded in the
 * file through LibraryVersionReader and reject it on version, platform or bitness. A successful
 * result is cached in _detectedlibrary, and a static event reports when a build produced the
 * accepted library.
 */
namespace Tools.Build
{
	using Common;
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using System.Reflection;
	using Tools.Build.Events;


	public class LibraryDetector
	{
		/// <summary>
		/// Given software installation directory.
		/// </summary>
		private string _givendirectory;

		/// <summary>
		/// Detected library.
		/// </summary>
		private string _detectedlibrary;

		/// <summary>
		/// The bitness expected of the native library. The bitness of the interop library is
		/// equal to the bitness of this process.
		/// </summary>
		protected int BitnessExpected
		{
			// In a 64-bit process a library whose version data records bitness 32 is rejected by
			// CheckBitness, and the reverse holds in a 32-bit process.
			get { return Environment.Is64BitProcess ? 64 : 32; }
		}

		/// <summary>
		/// Library builder to use.
		/// </summary>
		public LibraryBuilder Builder { get; set; }

		/// <summary>
		/// Gets and sets the installation directory.
		/// </summary>
		public string InstallationDirectory
		{
			// The getter resolves the directory on every read, so it can throw E4997-11; the
			// setter stores the raw value, which becomes a full path only when read.
			get { return GetInstallationDirectory(); }
			set { _givendirectory = value; }
		}

		/// <summary>
		/// Version accepted.
		/// </summary>
		///
		/// <remarks>
		/// Apply only to <b>Detect</b> that returns <b>true</b>.
		/// </remarks>
		public Version AcceptedVersion { get; private set; }

		/// <summary>
		/// The name of the installed filename.
		/// </summary>
		public string InstallFileName { get; set; }

		/// <summary>
		/// True to supported installation, false to forbid it.
		/// </summary>
		public bool IsInstallationSupported { get; set; }

		/// <summary>
		/// Library version required, anything older is
		/// considered to be too old.
		/// </summary>
		public Version LibraryVersionRequired { get; set; }

		/// <summary>
		/// Null until a Detect call succeeds, then the full path of the accepted library in the
		/// installation directory.
		/// </summary>
		public string LibraryFullPath
		{
			get { return _detectedlibrary; }
		}

		/// <summary>
		/// Static, so subscribers hear about builds from every LibraryDetector instance; it is
		/// raised only when a library built during Detect then passes the version check.
		/// </summary>
		public static event LibraryBuiltEventHandler BuildSuceeded;

		protected virtual bool Verbose
		{
			get { return ClassTrace.IsTraceEnabled(typeof(LibraryDetectorTraceFlag));}
		}

		private void Trace(string message)
		{
			if (Verbose)
				Log.CreateDebug()
					.WithHeader("[{0,-30}] {1}", "LibraryDetector:" + InstallFileName, message)
					.Submit();
		}

		/// <summary>
		/// Warnings are logged whatever Verbose is, unlike Trace and Status.
		/// </summary>
		private void Warning(string message, params object[] data)
		{
			Log.CreateWarning()
				.WithHeader(message)
				.WithData(data)
				.Submit();
		}

		private void Status(string message)
		{
			if (Verbose)
			{
				Log.CreateStatus()
					.WithHeader(message)
					.Submit();
			}
		}

		public LibraryDetector()
		{
			// Installation is allowed by default, so Detect tries Builder whenever one is set.
			IsInstallationSupported = true;
		}

		/// <summary>
		/// Initial is a reset target: setting state to it lets the loop's state++ land on
		/// InstallationDirectory for a recheck. Final is the stop sentinel.
		/// </summary>
		private enum DetectionState
		{
			Initial		   = 0,
			InstallationDirectory,
			SpecificDirectory,
			TryBuild,
			Final
		}

		/// <summary>
		/// IsCompatibleVersion sets this to the first check that fails.
		/// </summary>
		private enum ReasonIncompatile
		{
			Compatible,
			PlatformMismatch,
			VersionMismatch,
			BitnessMismatch
		}
		
		/// <summary>
		/// Run detection algorithm to detect library.
		/// </summary>
		/// 
		/// <returns>
		/// True, library file was detected.
		/// </returns>
		/// 
		/// <exception cref="ApplicationException">
		/// E4997-11: installation directory unavailable.
		/// </exception>
		public bool Detect()
		{
			bool detected = false;
			string installdir;
			string installfile;
			string sourcefile;
			List<string> tried = new List<string>();
			bool searchspecific = false;
			bool triedbuilderfactory = false;
			LibraryVersionReader vr;
			DetectionState state;
			CCompiler compiler = null;

			// A cached earlier success makes later calls return true without checking the file
			// again.
			if (_detectedlibrary != null)
				return true;

			installdir = GetInstallationDirectory();
			installfile = Path.Combine(installdir, InstallFileName);

			// Example on Windows: InstallFileName "foo" becomes <installdir>\foo.dll.
			// ChangeExtension replaces any existing extension, so "foo.so" also becomes foo.dll.
			installfile = GetPlatformSpecificLibraryFileName(installfile);
			state = DetectionState.InstallationDirectory;

			// Without resets the walk is InstallationDirectory, SpecificDirectory, TryBuild, then
			// stop. Each of the two later states can reset only once, so the installation
			// directory is checked at most three times.
			while (detected == false && state < DetectionState.Final)
			{
				Trace("checking installation " + installfile.Quote() + " state " + state + " ...");

				switch (state)
				{
					case DetectionState.InstallationDirectory:
						tried.Add(installfile);
						// The assignment inside the condition ends the loop as soon as the file
						// exists and passes every version check.
						if (detected = IsLibraryAvailable(installfile, out vr))
						{
							Trace("library " + InstallFileName.Quote() +
								" version " + vr.Version + " is ok.");

							AcceptedVersion = vr.Version;

							// compiler is non-null only after a TryBuild step, so the event fires
							// only when this recheck follows a build.
							if (compiler != null)
								TriggerBuildSucceeded(compiler, installfile);
						}
						break;

					case DetectionState.SpecificDirectory:
						// The flag limits this state to one attempt; when a reset brings the walk
						// back here, the state does nothing.
						if (!searchspecific)
						{
							searchspecific = true;
							sourcefile = Path.Combine(
								installdir, OperatingSystemDetector.SpecificPath, InstallFileName);

							sourcefile = GetPlatformSpecificLibraryFileName(sourcefile);
							Trace("searching " + sourcefile.Quote() + " ...");

							tried.Add(sourcefile);

							if (File.Exists(sourcefile))
							{
								if (CheckLibraryVersion(sourcefile, out vr))
								{
									// This overwrites whatever is in the installation directory,
									// which has just failed the availability check.
									File.Copy(sourcefile, installfile, true);

									Status(
										"M2301-21: using library " + InstallFileName +
										" version " + vr.Version +
										" from " + sourcefile.Quote() + ".");

									state = DetectionState.Initial;
								}
								else
								{
									Warning(
										"W2619-09: library " +
										sourcefile.Quote() + " was present but not accepted.");
								}
							}
							else
							{
								// The file is missing, so a warning is logged and the walk moves
								// on to TryBuild.
								Warning(
									"M2301-22: library " + InstallFileName.Quote() +
									" was not found in " + sourcefile.Quote() + ".");
							}
						}

						break;

					case DetectionState.TryBuild:
						if (!triedbuilderfactory)
						{
							triedbuilderfactory = true;
							LibraryBuilder builder;

							if (IsInstallationSupported && (builder = Builder) != null)
							{
								try
								{
									// AcquireLibrary downloads the sources, compiles them and
									// copies the result into installdir. Any exception is logged
									// and the walk then goes on to Final.
									compiler = builder.AcquireLibrary(installdir);
									state = DetectionState.Initial;
								}
								catch (Exception e)
								{
									Warning(
										"W3342-15: library " + InstallFileName.Quote() +
										" build failed [" + e.GetType().Name + "]: " + e.Message, e);
								}
							}
							else
							{
								Warning(
									"W3342-16: library " +
									InstallFileName.Quote() + " builder not specified.");
							}
						}

						break;
				}

				state++;
			}

			// The warning lists every path tried, one quoted path per line.
			if (!detected)
			{
				Log.CreateWarning()
					.WithHeader(
						"W2066-23: library " + InstallFileName.Quote() +
						" was not found in " + installdir.Quote() +
						", tested files:")
					.WithData(
						tried.Select(e => e.Quote()).ToSeparatorList("\n"))
					.Submit();
			}
			else
			{
				// This caches the result for later Detect calls and for LibraryFullPath.
				_detectedlibrary = installfile;
			}

			return detected;
		}

		private string GetInstallationDirectory()
		{
			Assembly ass;
			string installdir;

			// The default is the directory of the assembly that holds LibraryDetector; a given
			// path is made absolute against the current directory.
			if (_givendirectory == null)
			{
				ass = typeof(LibraryDetector).Assembly;
				installdir = Path.GetDirectoryName(ass.Location);
			}
			else
			{
				installdir = Path.GetFullPath(_givendirectory);
			}

			if (string.IsNullOrEmpty(installdir) || !Directory.Exists(installdir))
			{
				throw new ApplicationException(
					"E4997-11: installation directory unavailable.");
			}

			return installdir;
		}

		/// <summary>
		/// Check requirements for the library.
		/// </summary>
		///
		/// <param name="installfile">
		/// Library file to check.
		/// </param>
		///
		/// <param name="vr">
		/// Version information read from the file, null when the file is missing.
		/// </param>
		///
		/// <returns>
		/// True version available and good enough.
		/// </returns>
		private bool IsLibraryAvailable(string installfile, out LibraryVersionReader vr)
		{
			bool result = false;

			// vr stays null only when the file is missing; an existing file always yields a
			// reader, even when it is rejected.
			if (File.Exists(installfile))
			{
				if (result = CheckLibraryVersion(installfile, out vr))
				{
					if (Verbose)
					{
						Status(
							"M2781-19: using library " + InstallFileName.Quote() +
							" version " + vr.Version +
							" (" + (Environment.Is64BitProcess ? "64bit" : "32bit") + ")");
					}
				}
			}
			else
			{
				vr = null;
			}

			return result;
		}

		/// <summary>
		/// Check if the required version is available.
		/// </summary>
		private bool CheckLibraryVersion(string filepath, out LibraryVersionReader vr)
		{
			// The reader scans the file for the embedded marker. When none is found,
			// IsVersionPresent is false and the file counts as unusable.
			vr = new LibraryVersionReader();
			vr.Read(filepath);
			
			if (vr.IsVersionPresent)
			{
				ReasonIncompatile reason;

				if (!IsCompatibleVersion(vr, out reason))
				{
					Trace(
						"version " + vr.Version + " platform " + vr.Platform +
						" incompatible, " + LibraryVersionRequired + " required.");
					return false;
				}
				else
				{
					return true;
				}
			}
			else
			{
				Trace(
					"M3335-13: library " + filepath.Quote() + " was missing version information.");

				return false;
			}
		}
		
		private bool IsCompatibleVersion(LibraryVersionReader vr, out ReasonIncompatile reason)
		{
			bool result = false;
			Trace(
				"required version " + LibraryVersionRequired + ".");

			if (vr.Version < LibraryVersionRequired)
			{
				Warning(
					"W2279-13: library " + InstallFileName.Quote() +
					" version " + vr.Version +
					" too old, required " + LibraryVersionRequired + ".");

				reason = ReasonIncompatile.VersionMismatch;
			}
			else if (!IsCompatiblePlatform(vr.Platform))
			{
				reason = ReasonIncompatile.PlatformMismatch;
			}
			else if (!CheckBitness(vr.Bitness))
			{
				reason = ReasonIncompatile.BitnessMismatch;
			}
			else
			{
				reason = ReasonIncompatile.Compatible;
				result = true;
			}

			return result;
		}

		private bool CheckBitness(int bitness)
		{
			bool result = false;

			if (bitness != BitnessExpected)
			{
				Warning(
					"W2784-08: DB library incompatible bitness, found " + bitness +
					", expected " + BitnessExpected + ".");
			}
			else
			{
				result = true;
			}

			return result;
		}

		private bool IsCompatiblePlatform(LibraryPlatform platform)
		{
			bool result;

			// Only an explicit Windows or Linux tag can reject a library; Unspecified and any
			// other value are accepted with a warning.
			switch (platform)
			{
				case LibraryPlatform.Unspecified:
					Warning(
						"W2279-14: library " + InstallFileName.Quote() +
						" did not specify platform, accept anyway.");
					result = true;
					break;

				case LibraryPlatform.Windows:
					if (!(result = OperatingSystemDetector.IsWindows))
					{
						Warning(
							"W2279-15: library " + InstallFileName.Quote() +
							" platform 'windows' incompatible, expected 'linux'.");
					}
					break;

				case LibraryPlatform.Linux:
					if (!(result = OperatingSystemDetector.IsUnix))
					{
						Warning(
							"W2279-16: library " + InstallFileName.Quote() +
							" platform " + platform + " incompatible.");
					}
					break;

				default:
					Warning(
						"W2279-17: library " + InstallFileName.Quote() +
						" platform " + platform + " was not supported, assume ok.");
					result = true;
					break;
			}

			return result;
		}

		private void TriggerBuildSucceeded(CCompiler compiler, string installfile)
		{
			// When nobody has subscribed, no arguments are built. AcceptedVersion was set just
			// before this call, so the event carries the version just accepted.
			if (BuildSuceeded != null)
			{
				LibraryBuiltEventArgs e = new LibraryBuiltEventArgs();
				e.InstallFile = installfile;
				e.SpecificPath = OperatingSystemDetector.SpecificPath;
				e.Version = AcceptedVersion;

				BuildSuceeded(this, e);
			}
		}

		/// <summary>
		/// Only the extension depends on the OS; the directory and base name are kept.
		/// </summary>
		private static string GetPlatformSpecificLibraryFileName(string installfile)
		{
			string sourcefile;

			if (OperatingSystemDetector.IsWindows)
			{
				sourcefile = Path.ChangeExtension(installfile, ".dll");
			}
			else
			{
				sourcefile = Path.ChangeExtension(installfile, ".so");
			}

			return sourcefile;
		}
	}
}
