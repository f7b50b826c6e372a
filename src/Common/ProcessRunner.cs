using System;
using System.Diagnostics;
using Common.Exceptions;

namespace Common
{
    /// <summary>
    /// Runs one external program. Derived classes configure the standard I/O of the
    /// <c>Process.StartInfo</c> in <see cref="SetupIO"/> before the start, and start reading or
    /// writing it in <see cref="StartIO"/> after it. Disposing ends a process still running.
    /// </summary>
    public abstract class ProcessRunner : IDisposable
    {
        /// <summary>The program to run, found through the search path when it has no directory.</summary>
        public string FileName { get; set; }

        /// <summary>The command line arguments.</summary>
        public string Arguments { get; set; }

        protected Process Process { get; private set; }

        protected ProcessRunner()
        {
        }

        /// <summary>Starts the process; failures throw <see cref="ProcessRunnerException"/>.</summary>
        public void Start()
        {
            if (null != Process)
            {
                throw new InvalidOperationException("E3251-01: process " + FileName + " was already started.");
            }

            Process = new Process();
            Process.StartInfo.FileName = FileName;
            Process.StartInfo.Arguments = Arguments ?? string.Empty;
            Process.StartInfo.UseShellExecute = false;
            Process.StartInfo.CreateNoWindow = true;
            SetupIO();

            try
            {
                Process.Start();
            }
            catch (Exception ex)
            {
                throw new ProcessRunnerException("E3251-02: process " + FileName + " could not be started.", ex);
            }

            StartIO();
        }

        /// <summary>Waits for the process to end.</summary>
        public void Wait()
        {
            Process.WaitForExit();
        }

        /// <summary>Configures the I/O of the not yet started process.</summary>
        protected abstract void SetupIO();

        /// <summary>Starts the I/O of the started process.</summary>
        protected abstract void StartIO();

        public void Dispose()
        {
            var process = Process;
            if (null != process)
            {
                try
                {
                    if (!process.HasExited)
                    {
                        process.Kill();
                    }
                }
                catch (InvalidOperationException)
                {
                    // Never started or already gone: nothing is left to end.
                }
                catch (System.ComponentModel.Win32Exception)
                {
                    // Ended between the check and the kill (Mono then finds no such process).
                }
                process.Dispose();
            }
        }
    }
}
