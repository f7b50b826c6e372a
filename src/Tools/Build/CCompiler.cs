/*
 * Builds a C compiler invocation from settings, optionally loaded from an MSBuild project file,
 * and runs it as a child process. Create picks a GCC or MSVC compiler object. Subclasses supply
 * the compiler path and format the include, define, output and library switches that
 * GenerateCommandFile assembles into a response file. Compile checks the working directory,
 * resolves the output path, writes the command file and runs the compiler. Both output streams go
 * to a buffer and to compiler-log.txt, and the exit code decides whether Compile logs success or
 * throws. Object and export files are deleted afterwards whether or not compilation succeeded.
 */
using Common;
using System;
using System.Text;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Xml;

namespace Tools.Build
{
    public abstract class CCompiler
    {
        public static CCompiler Create()
            => ChooseCompiler();

        /// <summary>
        /// Unix platforms get GCC; every other platform ID falls through to MSVC.
        /// </summary>
        private static CCompiler ChooseCompiler()
        {
            CCompiler comp;

            if(Environment.OSVersion.Platform == PlatformID.Unix)
                comp = Create(CCompilerProduct.GCC);
            else
                comp = Create(CCompilerProduct.MSVC);

            return comp;
        }

        /// <summary>
        /// Any product value other than MSVC or GCC throws NotSupportedException.
        /// </summary>
        public static CCompiler Create(CCompilerProduct what)
        {
            switch(what) {
            case CCompilerProduct.MSVC :
                return new VisualCCompiler();
            
            case CCompilerProduct.GCC :
                return new GnuCCompiler();

            default :
                throw new NotSupportedException($"E3335-12: unsupported compiler " +
                    $"choice {what.ToString().Quote(QuoteFormat.SingleQuoteEscapeDuplicate)}.");
            }
        }

        /// <summary>
        /// Bound to the prefix z in ApplyProjectFile, so the XPath queries match elements in the
        /// MSBuild project namespace.
        /// </summary>
        public const string MsBuildNamespaceURI = 
            "http://schemas.microsoft.com/developer/msbuild/2003";

        public abstract string CompilerFileName { get; }

        public abstract CCompilerProduct Product { get; }

        #region -- (user) -----------------------------------------------------

        public string SourceDirectory { get; set; }
        public string WorkingDirectory { get; set; }
        public string[] SourceFiles { get; set; }
        public string[] IncludeDirectories { get; set; }
        public IEnumerable<string> LibraryDirectories => _librarypath;
        public IEnumerable<string> SystemLibraries => _systemlibraries;
        public string ExecutableName { get; set; }
        public string OutputFile { get; set; }

        public bool SharedObject { get; set; }
        public bool DebugBuild { get; set; }

        #endregion

        #region -- (diagnostics) ----------------------------------------------

        public virtual bool Verbose { get; set; }
        /// <summary>
        /// Output is echoed when set explicitly or when the CompilerOutputTraceFlag trace class is
        /// enabled.
        /// </summary>
        public bool ShowOutput  {
            get => _showoutput || 
                ClassTrace.IsTraceEnabled(typeof(CompilerOutputTraceFlag));
            set => _showoutput = value;
        }

        /// <summary>
        /// Reflects the bitness of the running process, not of the operating system.
        /// </summary>
        public bool Is64BitPlatform => Environment.Is64BitProcess;

        /// <summary>
        /// The value of symbolic definitions in the compilation,
        /// mapped in such a way that a null value means an undefined value.
        /// For example, 
        /// - DEFINE_ON == 1
        /// - DEFINE_OTHER == null
        /// However, all are considered defined in the compilation.
        /// </summary>
        /// <remarks>
        /// If this sounds confusing to you. What we're saying that both
        /// these D-defines will appear or be reported in the command
        /// line exactly as-is.
        /// </remarks>
        public IReadOnlyDictionary<string, string> Defines => _defines;

        protected virtual void Trace(string message, params object[] data)
        {
            if(Verbose) {
                Common.Log.CreateDebug()
                    .WithHeader(message)
                    .WithData(data)
                    .Submit();
            }
        }

        #endregion

        protected CCompiler()
        {
            // Starts empty so that include-switch generation can iterate without a null check;
            // SourceFiles has no default and is checked for null instead.
            IncludeDirectories = new string[0];
        }

        /// <summary>
        /// Extends the builder by a project file (VS format).
        /// </summary>
        public CCompiler WithProjectFile(string projectfile)
        {
            ApplyProjectFile(projectfile);
            return this;
        }

        /// <summary>
        /// Adds a library search path entry to the builder.
        /// </summary>
        /// <param name="libpath">Library path to add.</param>
        public void AddLibrarySearchPath(string libpath)
        {
            // List lookup keeps the first occurrence and ignores repeated paths.
            if(!_librarypath.Contains(libpath))
                _librarypath.Add(libpath);
        }

        /// <summary>
        /// Adds a system library reference the builder.
        /// </summary>
        /// <param name="libref">System library path to add.</param>
        public void AddSystemLibrary(string libref)
        {
            // Repeated library names are ignored, so each -l switch or equivalent appears once.
            if(!_systemlibraries.Contains(libref))
                _systemlibraries.Add(libref);
        }

        /// <summary>
        /// Adds a symbolic definition to all compilations
        /// using the tool.
        /// </summary>
        /// <param name="key">Key of the definition.</param>
        /// <param name="value">Value to add.</param>
        public void AddDefine(string key, string value = null)
            => _defines.Add(key, value);

        /// <summary>
        /// Writes one switch or path per line in a fixed order: include directories, defines,
        /// output file, options, source files, then libraries. Each section comes from an override
        /// in the concrete compiler.
        /// </summary>
        public string GenerateCommandFile()
        {
            var sb = new StringBuilder();

            // some compilers place restrictions on where include
            // switches can be placed in the command line.
            AddIncludeDirectories(sb);

            AddDefines(sb);
            // Compile calls PrepareProcessInfo first, so OutputFile is already a rooted path when
            // it is written here.
            AddOutputFile(sb);
            AddOptions(sb);

            if(SourceFiles != null) {
                foreach(var src in SourceFiles)
                    sb.AppendLine(ConvertPath(src));
            }

            // nothing in the library path, otherwise MSVC
            // will link a library instead of generating one
            AddLibraries(sb);

            return sb.ToString();
        }

        /// <summary>
        /// Compiles a project as described by instructions
        /// and input stored in the builder.
        /// </summary>
        public void Compile()
        {
            // Throws unless WorkingDirectory names an existing directory, before the log file is
            // created there.
            ValidateDirectories();

            try {
                // The log writer is held in a field so that TraceOutput, which runs on the event
                // threads, can write every output line to compiler-log.txt.
                using(var process = new Process())
                using(_logfile = new StreamWriter(
                    Path.Combine(WorkingDirectory, "compiler-log.txt"))
                ) {
                    var info = process.StartInfo;
                    PrepareProcessInfo(info);

                    // The commands go to a response file in the working directory. The
                    // "@commandfile" argument resolves against info.WorkingDirectory, which
                    // PrepareProcessInfo set.
                    var filename = "commandfile";
                    var commands = GenerateCommandFile();
                    using(var sw = new StreamWriter(
                        Path.Combine(WorkingDirectory, filename))) {
                        sw.Write(commands);
                    }
                    info.Arguments = "@" + filename;

                    // fill in environment variables
                    SetupEnvironment(info.EnvironmentVariables);

                    // apply external hack
                    AdjustProcessInfo(info);

                    Trace($"M2067-03: library {OutputFile.Quote(QuoteFormat.SingleQuoteEscapeDuplicate)} compilation in {info.WorkingDirectory.Quote(QuoteFormat.SingleQuoteEscapeDuplicate)}:",
                          $"FileName: {info.FileName}\n" +
                          $"Arguments: {info.Arguments}\n" +
                          $"WorkingDirectory: {info.WorkingDirectory}");

                    // Redirecting standard streams requires UseShellExecute to be false.
                    info.RedirectStandardError = true;
                    info.RedirectStandardOutput = true;
                    info.UseShellExecute = false;
                    // Both streams feed one buffer. Each handler also receives a null Data value
                    // when its stream closes.
                    process.OutputDataReceived += (sender, e) => TraceOutput(e.Data);
                    process.ErrorDataReceived += (sender, e) => TraceOutput(e.Data);
                    process.EnableRaisingEvents = true;
                    process.Start();

                    // Asynchronous reads can begin only after Start; reading both streams at once
                    // keeps the child from blocking on a full pipe.
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();

                    // When output is read asynchronously, the parameterless WaitForExit also waits
                    // for the readers to reach end of stream, so _logbuffer is complete before it
                    // is logged below.
                    process.WaitForExit();

                    // A non-zero exit code logs the captured output and the command text, then
                    // throws CodeGenerationException.
                    if(process.ExitCode != 0) {
                        Log.CreateError()
                            .WithEventCode(this, "Compile")
                            .WithHeader("W2067-12: compilation [{0}] failed.", this.GetType().Name)
                            .WithData(_logbuffer)
                            .WithData(commands)
                            .Submit();

                        throw new CodeGenerationException(
                            $"E2067-12: compiler " +
                                $"[{ this?.ToString() }] " +
                                $"terminated with error(s).");
                    }

                    Log.CreateStatus()
                       .WithHeader($"M3342-05: library " +
                                    $"{OutputFile.Quote(QuoteFormat.SingleQuoteEscapeDuplicate)} " +
                                    $"compilation successful:")
                       .WithData(_logbuffer)
                       .WithData(commands)
                       .Submit();
                }
            }
            finally {
                // Runs on success and on failure. The writer is already disposed by the using
                // block; resetting the field leaves no writer behind for a later Compile.
                DeleteTemporaryFiles();
                if(_logfile != null) {
                    _logfile.Close();
                    _logfile = null;
                }
            }
        }

        /// <summary>
        /// Compiles a given project definition file (VS format).
        /// </summary>
        /// <param name="projectfile"></param>
        public void CompileProject(string projectfile)
        {
            ApplyProjectFile(projectfile);
            Compile();
        }

        void ValidateDirectories()
        {
            if(string.IsNullOrWhiteSpace(WorkingDirectory)
             || !Directory.Exists(WorkingDirectory))
                throw new CodeGenerationException(
                    $"E2067-11: compiler requires 'WorkingDirectory'.");
        }

        /// <summary>
        /// Fills in defaults. A null OutputFile becomes ExecutableName, or "BinaryOutput" when that
        /// is also null, and relative names are rooted in the working directory. For example,
        /// ExecutableName "app" with working directory /tmp/w gives /tmp/w/app.
        /// </summary>
        protected virtual void PrepareProcessInfo(ProcessStartInfo info)
        {
            if(WorkingDirectory == null)
                WorkingDirectory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(WorkingDirectory);

            info.FileName = CompilerFileName;
            info.WorkingDirectory = WorkingDirectory;

            if(OutputFile == null)
                OutputFile = ExecutableName ?? "BinaryOutput";
            if(!Path.IsPathRooted(OutputFile))
                OutputFile = Path.Combine(WorkingDirectory, OutputFile);
        }

        /// <summary>
        /// Output and error events can arrive on different threads, so the buffer and file writes
        /// are serialized on _logbuffer.
        /// </summary>
        private void TraceOutput(string data)
        {
            if(ShowOutput)
                Common.Log.Debug("> {0}", data);
            lock(_logbuffer) {
                _logbuffer.AppendLine(data);
                _logfile.WriteLine(data);
            }
        }

        /// <summary>
        /// Only top-level *.obj and *.exp files in the working directory are removed; the outputs
        /// and the log are left in place.
        /// </summary>
        void DeleteTemporaryFiles()
        {
            // clean up files
            var ext = new string[] { "*.obj", "*.exp" };
            if(WorkingDirectory != null) {
                foreach(var e in ext) {
                    foreach(var f in Directory.GetFiles(WorkingDirectory, e))
                        File.Delete(f);
                }
            }
        }

        /// <summary>
        /// Source paths are combined with the project's directory. Include directories come from
        /// the first AdditionalIncludeDirectories element, split on ';'. For example,
        /// "inc;..\common" in /p gives /p/inc and /p/..\common, and an empty entry from a trailing
        /// ';' yields /p itself. The first TargetName, if present, becomes ExecutableName.
        /// </summary>
        void ApplyProjectFile(string projectfile)
        {
            var doc = new XmlDocument();
            doc.Load(projectfile);

            // detect if prefix in namespaces
            var nsmgr = new XmlNamespaceManager(doc.NameTable);
            nsmgr.AddNamespace("z", MsBuildNamespaceURI);

            // load source file list
            SourceDirectory = Path.GetDirectoryName(Path.GetFullPath(projectfile));
            var sources = from XmlElement e
                            in doc.SelectNodes("/z:Project/z:ItemGroup/z:ClCompile", nsmgr)
                          select e.GetAttribute("Include");
            SourceFiles = (from s in sources
                           select Path.Combine(SourceDirectory, s)).ToArray();

            // load include directories
            var addincdirs = (from XmlElement e
                                in doc.SelectNodes("//z:AdditionalIncludeDirectories", nsmgr)
                              select e.InnerText).FirstOrDefault();
            if(addincdirs != null)
                IncludeDirectories = (from i in addincdirs.Split(';')
                                      select Path.Combine(SourceDirectory, i)).ToArray();

            // select custom executable name, if present
            var xname = (from XmlElement e in doc.SelectNodes("//z:TargetName", nsmgr)
                         select e).FirstOrDefault();
            if(xname != null)
                ExecutableName = xname.InnerText;
        }

        protected virtual void AdjustProcessInfo(ProcessStartInfo info)
        {
        }

        protected virtual string GetArgumentsBefore() => string.Empty;

        protected abstract void AddOutputFile(StringBuilder argsb);

        protected virtual void AddOptions(StringBuilder argsb)
        {
        }

        protected abstract void AddLibraries(StringBuilder argsb);

        protected abstract void AddDefines(StringBuilder argsb);

        protected abstract void AddIncludeDirectories(StringBuilder argsb);

        protected virtual void SetupEnvironment(StringDictionary vars)
        {
        }

        /// <summary>
        /// The default leaves paths unchanged; GnuCCompiler rewrites drive letters and separators.
        /// </summary>
        protected virtual string ConvertPath(string path) => path;

        readonly List<string> _systemlibraries = new List<string>();
        readonly Dictionary<string, string> _defines = new Dictionary<string, string>();
        readonly List<string> _librarypath = new List<string>();
        StringBuilder _logbuffer = new StringBuilder();
        StreamWriter _logfile;
        bool _showoutput;
    }
}
