/*
 * Implements the "status" command, which prints diagnostic blocks through ic.Print. It always
 * prints the actual parameters and a general block: user, repository, configured directories,
 * cache path, and runtime and OS facts. Four further blocks are printed only when their source
 * exists: database library status, block-device containers, the "@" workspace inventory collection
 * and the application server. Paths are normalized to the platform's directory separator before
 * printing.
 */
using DORLERIA.Configuration;
using DORLERIA.Shell.Abstract;
using DORLERIA.Shell.Attributes;
using Common;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace DORLERIA.Shell.Model
{
    [CommandName("status")]
    class StatusInstruction : InstructionModel
    {
        public static StatusInstruction Parse(IEnumerable<string> tokens)
        {
            // Every token is ignored, so any arguments are accepted and have no effect.
            return new StatusInstruction();
        }

        public override void Execute(IInstructionContext ic)
        {
            ic.Print("D4810-12: actual parameters:\n" + ic.Parent.ActualParameters.ToDebugString());
            ic.Print("D4810-13: general status:\n" + new {
                // Falls back to "anonymous" when no security context is set or it has no user
                // name.
                UserName = ic.GetSecurity()?.UserName ?? "anonymous",
                RepositoryLocation = ic.GetRepository()?.Location,
                SecurityDirectory = NormalizePath(DORLERIAConfiguration.SecurityDirectory),
                SettingsDirectory = NormalizePath(DORLERIAConfiguration.SettingsDirectory),
                ContainerLocation = NormalizePath(ic.Parent.ContainerLocation),
                LocalCachePath = Repositories.RepositoryManager.Instance.LocalStreamCache.PhysicalLocation,
                ClrVersion = Environment.Version,
                SystemBits = Environment.Is64BitProcess ? 64 : 32,
                OSVersion = Environment.OSVersion.ToString(),
                DotNetVersion = GetDotNetVersion(),
                PathSeparator = Path.DirectorySeparatorChar,
                IsWorkspaceCreated = ic.IsWorkspaceCreated
            }.ToDebugString());
            var libstatus = ic.Parent.LIBDBStatus;
            if (libstatus != null)
            {
                ic.Print("D4810-06: database library status:\n"+libstatus.ToDebugString());
            }
            // Materialized once, so the Any check and the loop see the same set of containers.
            var bdContainers = SOLDATRA.BlockDevices.BlockDeviceManager.Instance.Containers.ToList();
            if (bdContainers.Any())
            {
                ic.Print("D4810-10: block device containers:");
                foreach (var c in bdContainers)
                {
                    // The key is left-aligned in a 30-character column so the paths line up;
                    // longer keys are not truncated and push their path further right.
                    ic.Print("D4810-11: " 
                        + c.ContainerKey.PadRight(30) + "|"
                        + c.PhysicalPath);
                }
            }
            // When the collection has no CachingStatus, the connection string and database file
            // print as null instead of throwing.
            var wsInventory = ic.Collections.OpenCollection(new[] { "@" });
            if (wsInventory != null)
            {
                ic.Print("D4582-05: workspace inventory collection:\n" + new
                {
                    ConnString = wsInventory.CachingStatus?.ConnectionString,
                    DBFile = NormalizePath(wsInventory.CachingStatus?.ContainerFile),
                    CollectionURI = wsInventory.CollectionURI
                }.ToDebugString());
            }
            var server = ic.Parent.Server;
            if (server != null)
            {
                ic.Print("D5147-04: application server status:\n" + new
                {
                    ServerURL = server.Location,
                    IsActive = server.IsRunning
                }.ToDebugString());
            }
        }

        /// <summary>
        /// Converts both separator kinds to the platform's separator. On Windows "a/b" becomes
        /// "a\b", on other systems "a\b" becomes "a/b", and null stays null.
        /// </summary>
        string NormalizePath(string argument)
        {
            if ('\\' == Path.DirectorySeparatorChar)
                return argument?.Replace("/", "\\");
            else
                return argument?.Replace("\\", "/");
        }

        /// <summary>
        /// Walks the process's loaded modules and takes the product version of the first one named
        /// clr.dll, compared case-insensitively. It returns null when no module of that name is
        /// loaded.
        /// </summary>
        private string GetDotNetVersion()
        {
            string versionString = null;
            var process = Process.GetCurrentProcess();
            foreach (ProcessModule module in process.Modules)
            {
                if (module.ModuleName.Equals("clr.dll", StringComparison.OrdinalIgnoreCase))
                {
                    versionString = module.FileVersionInfo.ProductVersion;
                    break;
                }
            }
            return versionString;
        }
    }
}
