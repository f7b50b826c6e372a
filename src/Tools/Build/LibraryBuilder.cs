namespace Tools.Build
{
	using Common;
	using System;
	using System.Diagnostics;
	using System.IO;

	/// <summary>
	/// Library builder builds and distributes a library.
	/// </summary>
	public abstract class LibraryBuilder
	{
		/// <summary>
		/// Tell the exact project file to acquire and build to acquire the
		/// installation.
		/// </summary>
		/// <remarks>
		/// The name of the project is the name of the library without the
		/// platform specific extension of the library.
		/// </remarks>
		public abstract string LibraryProjectFileName { get; }

		/// <summary>
		/// The name of the library.
		/// </summary>
		public abstract string InstallFileName { get; }

		/// <summary>
		/// Source of library relative to the base of this software.
		/// </summary>
		public abstract string LibrarySourceProjectRelativeURL { get; }

		/// <summary>
		/// The URL of the source location from where we can build the library if
		/// it was not available, optional.
		/// </summary>
		public abstract string LibrarySourceDistributionURL { get; }

		/// <summary>
		/// A temporary to use for building the library.
		/// </summary>
		/// <remarks>
		/// If not specified use the systems temporary directory.
		/// Will be cleaned up after use.
		/// </remarks>
		public string WorkingDirectory { get; set; }

		/// <summary>
		/// Install library even when the version is ok.
		/// </summary>
		public bool ForceBuild { get; set; }

		/// <summary>
		/// Debug build or not.
		/// </summary>
		public bool DebugBuild { get; set; }

		/// <summary>
		/// Tell the exact where to download from.
		/// </summary>
		public string DistributionURL { get; set; }

		/// <summary>
		/// Product to use for building the library.
		/// </summary>
		public CCompilerProduct UseProduct { get; set; }

		/// <summary>
		/// Be verbose or not.
		/// </summary>
		protected virtual bool Verbose
		{
			get { return ClassTrace.IsTraceEnabled(typeof(LibraryBuilderTraceFlag));}
		}

		private void Trace(string message)
		{
			Trace(Verbose, message);
		}

		private void Trace(bool condition, string message)
		{
			if (condition)
				Log.CreateDebug().WithHeader("[{0,-30}] {1}", this, message).Submit();
		}

		/// <summary>
		/// Search and download the library and build it if required.
		/// </summary>
		///
		/// <param name="installdir">
		/// The installation directory.
		/// </param>
		///
		/// <param name="donotcompile">
		/// True, do not compile, compiler returned can be examined for details.
		/// </param>
		///
		/// <returns>
		/// The compiler used to build the library.
		/// </returns>
		///
		/// <exception cref="ApplicationException">
		/// E2069-05: failed to download library sources.
		/// E4471-07: compiler unavailable.
		/// </exception>
		///
		/// <exception cref="NotSupportedException">
		/// E3340-04: library builder \'{0}\' project source unavailable.
		/// </exception>
		///
		public CCompiler AcquireLibrary(string installdir, bool donotcompile = false)
		{
			CCompiler result;
			string installfile;
			string projectdir;
			string distribution;
			string project = InstallFileName;
			string workingdir = GetWorkingDirectory();

			distribution = null;

			// relative to application
			if (!string.IsNullOrEmpty(this.LibrarySourceProjectRelativeURL))
			{
				distribution = Path.Combine(
					Directory.GetCurrentDirectory(), this.LibrarySourceProjectRelativeURL);
			}

			// Directory.Exists returns false for a null path, so an unset relative URL falls
			// through to the configured or built-in distribution URL.
			if (!Directory.Exists(distribution))
			{
				// An explicitly set DistributionURL takes precedence over the builder's own source
				// location.
				distribution = DistributionURL ?? LibrarySourceDistributionURL;

				// A distribution that is no absolute URL is a directory relative to the current
				// directory, as the relative project location above.
				if (distribution != null && !Uri.IsWellFormedUriString(distribution, UriKind.Absolute))
					distribution = Path.GetFullPath(distribution);
			}

			if (distribution == null)
			{
				throw new NotSupportedException(
					"E3340-04: library builder " + project.Quote() + " project source unavailable.");
			}

			// The trailing slash makes the distribution a directory base, so the Uri constructor
			// appends the project file name instead of replacing the last segment.
			if (!distribution.EndsWith("/"))
				distribution += "/";

			// Installed under the platform's extension, where the detector looks for it: .dll on
			// Windows, .so elsewhere.
			installfile = Path.ChangeExtension(Path.Combine(installdir, project),
				OperatingSystemDetector.IsWindows ? ".dll" : ".so");

			try
			{
				Trace("using temporary directory " + workingdir.Quote() + " ...");

				// A plain file at the working path would make CreateDirectory fail, so it is
				// removed first.
				if (File.Exists(workingdir))
					File.Delete(workingdir);

				Directory.CreateDirectory(workingdir);

				// The compiler is configured before the download so a missing compiler fails fast
				// without fetching any sources.
				result = ChooseCompiler();
				result.Verbose = Verbose;
				result.ShowOutput = Verbose;
				result.SharedObject = true;
				result.DebugBuild = DebugBuild;
				result.WorkingDirectory = workingdir;
				result.OutputFile = InstallFileName;

				if (!File.Exists(result.CompilerFileName))
				{
					throw new ApplicationException(
						"E4471-07: compiler unavailable.");
				}

				MsBuildProjectLoader loader;
				Uri uri;

				try
				{
					uri = new Uri(new Uri(distribution), LibraryProjectFileName);
					Trace(true,
						"M4471-06: downloading files from " + uri.ToString().Quote() + " ...");

					loader = new MsBuildProjectLoader();
					loader.Source = uri;
					loader.Destination = workingdir;
					loader.Download();
				}
				catch (Exception e)
				{
					// Any download failure, including a path that resolves outside the working
					// directory, is reported with the single E2069-05 code; the cause is kept as
					// the inner exception.
					throw new ApplicationException(
						"E2069-05: failed to download library sources from " +
						distribution.Quote() + ".", e);
				}

				Trace("building library ...");

				string projectfile = Path.Combine(
					loader.Destination, LibraryProjectFileName);

				Trace(true,
					"M4634-08: selected compiler [" + result.GetType().Name + "] ...");

				result.WithProjectFile(projectfile);
				// Derived builders adjust the compiler here, after the project file has been
				// applied, so their settings take the last word.
				ConfigureCompiler(result);

				if (!donotcompile)
				{
					result.Compile();

					Trace("install library to " + installfile.Quote() + " ...");
					// The compiler writes InstallFileName into the working directory, and an
					// existing installed copy is overwritten.
					File.Copy(Path.Combine(workingdir, InstallFileName), installfile, true);

					Trace(true,
						"M2645-24: library " + InstallFileName.Quote() +
						" installed to " + installfile.Quote() + ".");
				}
			}
			finally
			{
				// Only a directory created by GetWorkingDirectory is deleted; a caller-supplied
				// WorkingDirectory is kept even on failure.
				if (WorkingDirectory == null)
				{
					// cleanup temporary directory
					Trace("deleting temporary files ...");
					Directory.Delete(workingdir, recursive: true);
				}
			}

			return result;
		}

		/// <summary>
		/// Hook for derived builders; the default leaves the compiler unchanged.
		/// </summary>
		protected virtual void ConfigureCompiler(CCompiler compiler)
		{
		}

		/// <summary>
		/// Get working directory we are allowed to use.
		/// </summary>
		///
		/// <returns>
		/// Return temporary directory.
		/// </returns>
		///
		private string GetWorkingDirectory()
		{
			if (WorkingDirectory == null)
			{
				// GetTempFileName creates an empty file with a unique name; deleting it and
				// creating a directory of the same name reuses that unique path.
				string tempdir = Path.GetTempFileName();
				File.Delete(tempdir);
				Directory.CreateDirectory(tempdir);
				return tempdir;
			}

			return WorkingDirectory;
		}

		private CCompiler ChooseCompiler()
		{
			CCompiler result;

			// Generic picks GCC on Unix and MSVC on every other platform.
			if (UseProduct == CCompilerProduct.Generic)
			{
				if (Environment.OSVersion.Platform == PlatformID.Unix)
				{
					result = CCompiler.Create(CCompilerProduct.GCC);
				}
				else
				{
					result = CCompiler.Create(CCompilerProduct.MSVC);
				}
			}
			else
			{
				result = CCompiler.Create(UseProduct);
			}

			return result;
		}
	}
}
