/*
 * Finds and loads the native DB library once per process and publishes the outcome as a shared
 * task. The first read of Status starts detection on the thread pool, and later reads get the same
 * task. A failed detection or an exception is logged as a warning and yields a null status rather
 * than a faulted task, so callers test the result for null.
 */
using System;
using System.Threading.Tasks;
using SOLDATRA.Interop;
using Tools.Build;
using Common;
using SOLDATRA.Diagnostics;
using SOLDATRA.CodeGeneration;

namespace SOLDATRA
{
    /// <summary>
    /// Outcome of a successful detection; this code fills in only the file name, directory and
    /// version.
    /// </summary>
    public class LibraryStatus
    {
        public Version Version;
        public string InstallationDirectory;
        public string FileName;
        public bool WasBuilt;
        public string Platform;
        public int Bitness;
    }

    public static class LibraryInstaller
    {
        /// <summary>
        /// Must be set before Status is first read; the builder reads it once. Taken from the
        /// program's settings (appSettings "LibraryDistribution"); without it the built-in source
        /// location is used.
        /// </summary>
        public static string CustomDistributionURL = System.Configuration.ConfigurationManager.AppSettings["LibraryDistribution"];
        public static Task<LibraryStatus> Status => _status.Value; 
        /// <summary>
        /// Blocks the caller until detection finishes, then reports whether a status was produced.
        /// </summary>
        public static bool IsLibraryInstalled => Status.Result != null;
        /// <summary>
        /// Lazy in its default thread-safe mode runs ValidateStatus at most once, even when several
        /// threads read Status at the same time.
        /// </summary>
        private static readonly Lazy<Task<LibraryStatus>> _status = new Lazy<Task<LibraryStatus>>(ValidateStatus);

        private static bool ShowInstallation => ClassTrace.IsTraceEnabled(typeof(EngineInstallerTraceFlag));

        private static void Warning(string message, params object[] data)
        {
            Log.CreateWarning().WithHeader(message).WithData(data).Submit();
        }

        private static Task<LibraryStatus> ValidateStatus()
        {
            return Task.Factory.StartNew(ValidateStatusWork);
        }

        private static LibraryStatus ValidateStatusWork()
        {
            LibraryStatus status;
            
            try
            {
                var d = new LibraryDetector()
                {
                    InstallFileName = "libdb.dll",
                    LibraryVersionRequired = LibrarySettings.LibraryVersionRequired                    
                };
                // Whether a debug build is used is decided by the EngineDebugBuildTraceFlag trace
                // setting.
                d.Builder = new SoldaTraLibraryBuilder() {DebugBuild = ClassTrace.IsTraceEnabled(typeof(EngineDebugBuildTraceFlag)), DistributionURL = CustomDistributionURL };
                // On success, the detector's installation directory and accepted version go into
                // the status.
                if (d.Detect())
                {
                    if (ShowInstallation)
                    {
                        Log.CreateDebug()
                            .WithSeverity(LogSeverity.information)
                            .WithHeader($"M3349-17: DB library {d.InstallFileName} version {d.AcceptedVersion} loaded.")
                            .Submit();
                    }

                    status = new LibraryStatus()
                    {   FileName = "libdb.dll",
                        InstallationDirectory = d.InstallationDirectory,
                        Version = d.AcceptedVersion };
                }
                else
                {
                    Warning("E3349-18: DB library was not loaded.");
                    status = null;
                }
            }
            catch (Exception ex)
            {
                // Any exception from detection or building is logged together with the exception
                // and handled like a failed detection.
                Warning("W3342-10: DB library installation error:", ex);
                status = null;
            }

            return status;
        }
    }
}
