/*
 * Runs the Visual C++ compiler for CCompiler. A lazily created software detector finds the Visual
 * Studio directory and the compiler executable. AdjustProcessInfo sends each compiler run through
 * a temporary batch file that first calls vcvarsall.bat for the process architecture. The Add
 * overrides write cl switches into the argument builder, one per line.
 */
namespace Tools.Build
{
	using Common;
	using System.Diagnostics;
	using System;
	using Tools.SoftwareDetectors;
	using System.Collections.Specialized;
	using System.Text;
	using System.IO;

	class VisualCCompiler : CCompiler
	{
		private readonly Lazy<ISoftwareDetector> _detector;
		private readonly string _detectorargument;
		
		protected ISoftwareDetector Detector
		{
			get { return _detector.Value; }
		}

		public string VisualStudioDirectory
		{
			get { return Detector.GetProperty("VisualStudioDirectory") as string; }
		}

		public override string CompilerFileName
		{
			get { return Detector.GetExecutable(_detectorargument); }
		}

		public override CCompilerProduct Product
		{
			get { return CCompilerProduct.MSVC; }
		}

		public VisualCCompiler()
		{
			// x64 in a 64-bit process and null otherwise; it is passed to the detector whenever
			// the executable path is requested.
			_detectorargument = Environment.Is64BitProcess ? "x64" : null;
			_detector = new Lazy<ISoftwareDetector>(DetectCompiler);
		}

		/// <summary>
		/// Run the compiler through a command file that sets up the Visual Studio environment.
		/// </summary>
		///
		/// <exception cref="FileNotFoundException">
		/// E2880-02: vcvarsall.bat was not found.
		/// </exception>
		protected override void AdjustProcessInfo(ProcessStartInfo info)
		{
			// Base adjustments run first, so FileName and Arguments already hold the full compiler
			// command that the batch file will call.
			base.AdjustProcessInfo(info);

			string vcvars = Path.Combine(
				VisualStudioDirectory, @"Auxiliary\Build", "vcvarsall.bat");

			if (!File.Exists(vcvars))
			{
				throw new FileNotFoundException(
					"E2880-02: LIBDB visual studio installation did not find " +
					vcvars.Quote() + ".");
			}

			string productversion = Environment.Is64BitProcess ? "x64" : "x86";
			string tempfile;
			string tempbatfile;
			
			using (StreamWriter tempwriter = new StreamWriter(tempfile = Path.GetTempFileName()))
			{
				tempwriter.WriteLine("REM U2488-08: Visual Studio C compiler environment setup for QUASADEX.");
				// Example in a 64-bit process: vcvarsall.bat is called with x64, SET dumps the
				// resulting environment into the output, and then the original command runs in
				// that environment.
				tempwriter.WriteLine("CALL " + vcvars.QuoteHeavy() + " " + productversion);
				tempwriter.WriteLine("CALL SET");
				tempwriter.WriteLine("CALL " + info.FileName.QuoteHeavy() + " " + info.Arguments);
			}

			// GetTempFileName creates a .tmp file; renaming it to .bat lets cmd run it as a batch
			// script.
			tempbatfile = Path.ChangeExtension(tempfile, ".bat");
			File.Move(tempfile, tempbatfile);

			if (Verbose)
			{
				using (StreamReader m = new StreamReader(tempbatfile))
				{
					Log.CreateDebug()
						.WithHeader("M2880-01: command file " + tempbatfile + " for visual C content:")
						.WithData(m.ReadToEnd())
						.Submit();
				}
			}

			// This replacement comes last because the batch file embeds the original FileName and
			// Arguments.
			info.Arguments = "/c " + tempbatfile.QuoteHeavy();
			info.FileName = "cmd";
		}

		/// <summary>
		/// Environment setup is done by the command file.
		/// </summary>
		///
		/// <param name="vars">
		/// Environment variables
		/// </param>
		protected override void SetupEnvironment(StringDictionary vars)
		{
			// Leave environment as is, for future decisions.
		}

		protected override void AddIncludeDirectories(StringBuilder argsb)
		{
			foreach (string dir in IncludeDirectories)
			{
				argsb.AppendLine("/I" + dir);
			}
		}

		protected override void AddDefines(StringBuilder argsb)
		{
			foreach (var kvp in this.Defines)
			{
				// A null value gives a bare /DNAME; otherwise key X with value 1 gives /DX=1.
				if (kvp.Value == null)
				{
					argsb.AppendLine("/D" + kvp.Key);
				}
				else
				{
					argsb.AppendLine("/D" + kvp.Key + "=" + kvp.Value);
				}
			}

			// define active platform.
			argsb.AppendLine("/DWIN32");
			argsb.AppendLine("/DWINDOWS");

			// /LD builds a DLL; other builds link the static runtime with /MT.
			if (SharedObject)
			{
				argsb.AppendLine("/LD");
			}
			else
			{
				argsb.AppendLine("/MT");
			}

			if (DebugBuild)
			{
				argsb.AppendLine("/DDEBUG");
				argsb.AppendLine("/Zi");
			}
			else
			{
				argsb.AppendLine("/O2");
				argsb.AppendLine("/Gy");
			}
		}

		protected override void AddLibraries(StringBuilder argsb)
		{
			// SystemLibraries may be null; each entry is passed on unchanged.
			if (SystemLibraries != null)
			{
				foreach (string l in SystemLibraries)
				{
					argsb.AppendLine(l);
				}
			}

			foreach (string dir in LibraryDirectories)
			{
				// Each directory gets its own /link /LIBPATH: line.
				argsb.AppendLine("/link /LIBPATH:" + dir);
			}
		}

		protected override void AddOutputFile(StringBuilder argsb)
		{
			argsb.AppendLine("/Fe" + OutputFile);
		}

		private ISoftwareDetector DetectCompiler()
		{
			CppCompilerDetectorFactory factory = new CppCompilerDetectorFactory();
			ISoftwareDetector result = factory.GetCompiler();
			// This looks up the executable once with the same argument that CompilerFileName uses
			// later, and discards the returned path.
			result.GetExecutable(_detectorargument);
			return result;
		}
	}
}
