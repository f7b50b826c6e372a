using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Tools.SoftwareDetectors;
using Xunit;

namespace Security.Tests.Tools
{
    public class SoftwareDetectorTests
    {
        [Fact]
        public void OnUnixTheCompilerDetectorIsGccAndReadsItsVersion()
        {
            var gcc = Assert.IsType<GccCompilerDetector>(new CppCompilerDetectorFactory().GetCompiler());

            Assert.True(gcc.Detect());
            Assert.Matches(@"^\d+\.\d+", gcc.Version);
            Assert.Equal(gcc.Version, gcc.GetProperty("Version"));
            Assert.Equal("gcc", gcc.GetExecutable(null));
        }

        [Fact]
        public void MissingPropertiesAndInstallationsAreRefused()
        {
            Assert.Throws<NotSupportedException>(() => new GccCompilerDetector().GetProperty("NoSuchProperty"));
            // Without VCINSTALLDIR and the Windows registry keys nothing is found.
            Assert.Throws<NotSupportedException>(() => new MicrosoftCppCompilerSoftwareDetector().GetExecutable(null));
            Assert.False(new MicrosoftDotNetFrameworkDetector().Detect());
        }

        [Fact]
        public void TheBrowserVersionIsKeptInTheRegistryUnderTheProgramsFileName()
        {
            BrowserVersionConfigurator.SetBrowserVersion(11001);

            string name = Path.GetFileName(Process.GetCurrentProcess().MainModule.FileName);
            using (var key = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Internet Explorer\Main\FeatureControl\FEATURE_BROWSER_EMULATION", true))
            {
                Assert.Equal(11001, key.GetValue(name));
                key.DeleteValue(name);
            }
        }
    }
}
