using System;
using System.IO;
using Tools.Build;
using Tools.Build.Events;
using Xunit;

namespace Security.Tests.Tools
{
    /// <summary>
    /// Builds a small native library with gcc from a project file, through the detector as the
    /// engine's installer does (the non-Windows branch: gcc, a .so). Needs gcc on the PATH.
    /// </summary>
    public class LibraryBuilderTests : IDisposable
    {
        private class TestLibraryBuilder : LibraryBuilder
        {
            public override string LibraryProjectFileName => "test.vcxproj";
            public override string InstallFileName => "libtest.dll";
            public override string LibrarySourceProjectRelativeURL => null;
            public override string LibrarySourceDistributionURL => null;
        }

        private readonly string _root = Path.Combine(Path.GetTempPath(), "lbt-" + Guid.NewGuid().ToString("N"));

        public void Dispose() => Directory.Delete(_root, true);

        private string WriteProject(int major)
        {
            string source = Path.Combine(_root, "source");
            Directory.CreateDirectory(Path.Combine(source, "src"));
            File.WriteAllText(Path.Combine(source, "test.vcxproj"),
                "<Project xmlns=\"http://schemas.microsoft.com/developer/msbuild/2003\">" +
                "<ItemGroup><ClCompile Include=\"src\\lib.c\" /><ClInclude Include=\"src\\lib.h\" /></ItemGroup></Project>");
            File.WriteAllText(Path.Combine(source, "src", "lib.h"), "int answer(void);\n");
            // The version block the reader looks for: the magic GUID, four version parts, the
            // platform (2, Linux) and the bitness.
            File.WriteAllText(Path.Combine(source, "src", "lib.c"),
                "#include <stdint.h>\n#include \"lib.h\"\n" +
                "__attribute__((used)) const struct { unsigned char m[16]; int32_t d[12]; } library_version = {\n" +
                "{0x0F,0xDD,0x27,0x54,0x2F,0x15,0x19,0x44,0xBC,0x89,0xBC,0xE2,0xA9,0xE1,0x2B,0xD1},\n" +
                $"{{{major},2,3,4,2,{IntPtr.Size * 8}}}}};\n" +
                "int answer(void) { return 42; }\n");
            return new Uri(source + "/").AbsoluteUri;
        }

        private LibraryDetector CreateDetector(string distribution, Version required)
        {
            string install = Path.Combine(_root, "install");
            Directory.CreateDirectory(install);
            return new LibraryDetector
            {
                InstallationDirectory = install,
                InstallFileName = "libtest.dll",
                LibraryVersionRequired = required,
                Builder = new TestLibraryBuilder { DistributionURL = distribution }
            };
        }

        [Fact]
        public void AMissingLibraryIsBuiltInstalledAndAccepted()
        {
            LibraryBuiltEventArgs built = null;
            LibraryBuiltEventHandler handler = (s, e) => built = e;
            var detector = CreateDetector(WriteProject(1), new Version(1, 0));

            LibraryDetector.BuildSuceeded += handler;
            try
            {
                Assert.True(detector.Detect());
            }
            finally
            {
                LibraryDetector.BuildSuceeded -= handler;
            }

            Assert.Equal(new Version(1, 2, 3, 4), detector.AcceptedVersion);
            Assert.Equal(Path.Combine(_root, "install", "libtest.so"), detector.LibraryFullPath);
            Assert.Equal(detector.LibraryFullPath, built.InstallFile);
        }

        [Fact]
        public void AnInstalledLibraryIsAcceptedWhenItsMarkerFollowsAByteLikeItsFirst()
        {
            var detector = CreateDetector(null, new Version(1, 0));
            var data = new MemoryStream();
            data.WriteByte(0x0F);
            data.Write(Guid.Parse("5427DD0F-152F-4419-BC89-BCE2A9E12BD1").ToByteArray(), 0, 16);
            foreach (int d in new[] { 1, 2, 3, 4, 2, IntPtr.Size * 8, 0, 0, 0, 0, 0, 0 })
                data.Write(BitConverter.GetBytes(d), 0, 4);
            File.WriteAllBytes(Path.Combine(_root, "install", "libtest.so"), data.ToArray());

            Assert.True(detector.Detect());
            Assert.Equal(new Version(1, 2, 3, 4), detector.AcceptedVersion);
        }

        [Fact]
        public void ABuiltLibraryOfATooOldVersionIsRejected()
        {
            var detector = CreateDetector(WriteProject(1), new Version(2, 0));

            Assert.False(detector.Detect());
            Assert.Null(detector.LibraryFullPath);
            Assert.True(File.Exists(Path.Combine(_root, "install", "libtest.so")));
        }

        [Fact]
        public void AFailingCompilationThrowsWithTheCompilerLogKept()
        {
            WriteProject(1);
            File.WriteAllText(Path.Combine(_root, "source", "src", "lib.c"), "this is not C\n");
            string work = Path.Combine(_root, "work");
            var builder = new TestLibraryBuilder { DistributionURL = new Uri(Path.Combine(_root, "source") + "/").AbsoluteUri, WorkingDirectory = work };
            Directory.CreateDirectory(Path.Combine(_root, "install"));

            Assert.Throws<CodeGenerationException>(() => builder.AcquireLibrary(Path.Combine(_root, "install")));
            Assert.Contains("error", File.ReadAllText(Path.Combine(work, "compiler-log.txt")));
        }
    }
}
