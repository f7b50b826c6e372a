using System;
using System.IO;

using SOLDATRA;

namespace Security.Tests.SOLDATRA
{
    /// <summary>
    /// Points the engine's installer at the native library's stand-in in this repository (what
    /// src/App.config's LibraryDistribution gives the program, which the test host does not read),
    /// so a missing library is built as the program builds it. Called before a test first opens a
    /// connection: the installer looks for the library once a process.
    /// </summary>
    internal static class LibraryDistribution
    {
        internal static void Initialize()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (dir != null && !File.Exists(Path.Combine(dir.FullName, "stubs", "libdb", "SOLDATRA.CursorLibrary.vcxproj")))
                dir = dir.Parent;
            if (dir != null) LibraryInstaller.CustomDistributionURL = Path.Combine(dir.FullName, "stubs", "libdb") + Path.DirectorySeparatorChar;
        }
    }
}
