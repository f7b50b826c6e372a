/*
 * Supplies GCC-style switches for the generic compiler runner. The gcc executable is searched for
 * along PATH on the first read of CompilerFileName, and that search also records the directory it
 * was found in. SetupEnvironment later uses that directory as the child process's PATH. Paths
 * written to the command file have their drive letters rewritten to /cygdrive form and their
 * backslashes turned into forward slashes.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Text;
using System.IO;
using System.Text.RegularExpressions;

namespace Tools.Build
{
#pragma warning disable CA1416
    class GnuCCompiler : CCompiler
    {
        /// <summary>
        /// The first read runs LocateCompiler, which also sets _pathvar; Compile reads this in
        /// PrepareProcessInfo before SetupEnvironment uses _pathvar.
        /// </summary>
        public override string CompilerFileName => _compilerpath.Value;

        public bool IsRunningMono => Type.GetType("Mono.Runtime") != null;
        public bool IsUnix => Environment.OSVersion.Platform == PlatformID.Unix;
        public bool IsWindows => Environment.OSVersion.Platform == PlatformID.Win32NT;
        public override CCompilerProduct Product => CCompilerProduct.GCC;

        public GnuCCompiler()
        {
            _compilerpath = new Lazy<string>(LocateCompiler);
        }
        
        protected override string GetArgumentsBefore()
        {
            return "gcc ";
        }

        protected override void AddOptions(StringBuilder argsb)
        {
            base.AddOptions(argsb);
            argsb.AppendLine("-Wno-multichar");
        }

        /// <summary>
        /// An empty or null OutputFile writes no -o switch. Otherwise the path is converted so
        /// that, for example, C:\out\lib.so becomes -o/cygdrive/C/out/lib.so.
        /// </summary>
        protected override void AddOutputFile(StringBuilder argsb)
        {
            if(!string.IsNullOrEmpty(OutputFile)) {
                var file = Path.GetFileName(OutputFile);
                var dir  = Path.GetDirectoryName(OutputFile);
                OutputFile = Path.Combine(dir, file);
                argsb.AppendLine("-o" + ConvertPath(OutputFile));
            }
        }

        protected override void AddLibraries(StringBuilder argsb)
        {
            // add the -L (lib path) switches
            foreach(var libpath in LibraryDirectories) {
                argsb.AppendLine("-L" + libpath);
            }

            // add the -l (lib name) switches
            foreach(var libname in SystemLibraries)
                argsb.AppendLine("-l" + libname);
        }

        /// <summary>
        /// A null value gives a bare -DKEY, and a non-null value gives -DKEY=VALUE. Fixed platform
        /// defines follow, then -DDEBUG -g for debug builds or -O2 otherwise, then --shared -fPIC
        /// for shared objects.
        /// </summary>
        protected override void AddDefines(StringBuilder argsb)
        {
            foreach(var def in Defines) {
                if(def.Value == null) {
                    argsb.AppendLine("-D" + def.Key);
                    continue;
                }
                argsb.AppendLine("-D" + def.Key + "=" + def.Value);
            }

            // platform definitions
            argsb.AppendLine("-DPOSIX");
            argsb.AppendLine("-DUSERMODE");
            argsb.AppendLine("-DGCC");

            // build-mode definitions
            if(DebugBuild) {
                argsb.AppendLine("-DDEBUG");
                argsb.AppendLine("-g");
            }
            else {
                // let gcc make the optimizations that are safe
                argsb.AppendLine("-O2");
            }

            // if a shared object project, use the correct switches
            if(SharedObject) {
                argsb.AppendLine("--shared");
                argsb.AppendLine("-fPIC");
            }
        }

        protected override void AddIncludeDirectories(StringBuilder argsb)
        {
            foreach(var incdir in (IncludeDirectories)) {
                argsb.AppendLine("-I" + ConvertPath(incdir));
            }
        }

        /// <summary>
        /// Only a leading drive letter and colon are rewritten, keeping the letter's case. For
        /// example, "C:\src\a.c" becomes "/cygdrive/C/src/a.c", and "sub\b.c" becomes "sub/b.c".
        /// </summary>
        protected override string ConvertPath(string path)
        {
            path = _rx.Replace(path, m => "/cygdrive/" + m.Groups["le"].Value);
            path = path.Replace("\\", "/");
            return path;
        }

        /// <summary>
        /// The child's PATH is replaced entirely by the single directory where gcc was found, not
        /// extended.
        /// </summary>
        protected override void SetupEnvironment(StringDictionary vars)
        {
            var path = string.Empty;

            if(!vars.ContainsKey("PATH")) {
                vars.Add("PATH", string.Empty);
            }

            path = _pathvar;
            vars["PATH"] = path;
        }

        private IEnumerable<string> GetSearchPath()
        {
            var path = Environment.GetEnvironmentVariable("PATH");
            return path.Split(new char[] { ':', ';' });
        }

        /// <summary>
        /// Searches PATH directories in order, trying "gcc" before "gcc.exe" in each, and stops at
        /// the first existing file. Throws if no directory contains either name.
        /// </summary>
        private string LocateCompiler()
        {
            string exepath = null;
            foreach(var dir in GetSearchPath()) {
                foreach(var name in _compilernames) {
                    var filename = Path.Combine(dir, name);
                    if(File.Exists(filename)) {
                        _pathvar = dir;
                        exepath = filename;
                        break;
                    }
                }
                if(exepath != null)
                    break;
            }

            if(exepath == null)
                throw new Exception("E2069-04: unable to locate 'gcc'.");

            Common.Log.Debug("M2069-03: using GCC compiler @ {0}", exepath);

            return exepath;
        }

        string _pathvar;
        readonly Lazy<string> _compilerpath;
        readonly Regex _rx = new Regex
          ("^(?<le>[a-zA-Z])\\:");
        readonly string[] _compilernames = new string[]{"gcc","gcc.exe"};

    }
#pragma warning restore CA1416
}
