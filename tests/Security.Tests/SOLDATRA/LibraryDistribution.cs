using System;
using System.IO;
using System.Runtime.CompilerServices;

using SOLDATRA;

namespace Security.Tests.SOLDATRA
{
    /// <summary>
    /// Points the engine's installer at the native library's stand-in in this repository (what
    /// src/App.config's LibraryDistribution gives the program, which the test host does not read)
    /// when the test assembly loads, before any test: the installer looks for the library once a
    /// process, so a missing library is built as the program builds it whichever test comes first.
    /// </summary>
    internal static class LibraryDistribution
    {
        [ModuleInitializer]
        internal static void Initialize()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (dir != null && !File.Exists(Path.Combine(dir.FullName, "stubs", "libdb", "SOLDATRA.CursorLibrary.vcxproj")))
                dir = dir.Parent;
            if (dir != null) LibraryInstaller.CustomDistributionURL = Path.Combine(dir.FullName, "stubs", "libdb") + Path.DirectorySeparatorChar;
        }
    }
}

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Marks a module initializer for the C# compiler; net48 does not define it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}
