/*
 * Implements the install command, whose only recognised target is libdb. Parse rejects any
 * dash-prefixed token and keeps the rest as targets in order. ExecuteAsync handles them one at a
 * time, so an unknown target throws after earlier targets have already run. For libdb, the awaited
 * LibraryInstaller status is formatted into aligned lines of version, installation directory and
 * file name, or a not-available warning is printed.
 */
using DORLERIA.Shell.Abstract;
using DORLERIA.Shell.Attributes;
using Common;
using SOLDATRA;
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;

namespace DORLERIA.Shell.Model
{
	[CommandName("install")]
	public class InstallInstruction : InstructionModelAsync
	{
		public List<string> Targets { get; }

		public InstallInstruction() : base()
		{
			Targets = new List<string>();
		}

		public static InstallInstruction Parse(IEnumerable<string> tokens)
		{
			var instr = new InstallInstruction();

			foreach (var token in tokens)
			{
				if (token.StartsWith("-"))
				{
					throw new ArgumentException(
						$"E4644-04: option " +
						$"{ token.Quote() } " +
						$"was not supported.");
				}

				instr.Targets.Add(token);
				continue;
			}

			return instr;
		}

		public override async Task ExecuteAsync(IInstructionContext ic)
		{
			foreach (var target in this.Targets)
			{
				switch (target)
				{
					case "libdb":
						await InstallDatabaseLibrary(ic);
						// continue skips the throw below, so any target that falls out of the
						// switch is reported as unsupported.
						continue;
				}
				throw new ArgumentException(
					$"E4644-06: installation target " +
					$"{ target.Quote() } " +
					$"not supported.");
			}
		}

		private async Task InstallDatabaseLibrary(
			IInstructionContext ic)
		{
			var buffer = new StringBuilder();
			var status = await LibraryInstaller.Status;

			// No status (the library was not loaded) or a null Version is taken as the library
			// being unavailable, and the other fields are not printed.
			if (null != status?.Version)
			{
				// {0,-30} left-aligns each field name in a 30-character column so the values line
				// up, and ToString(4) prints four version components, e.g. 1.2.3.4.
				buffer.AppendFormat("  · {0,-30} : {1}", 
					"Version", 
					status.Version.ToString(4));
				buffer.AppendLine();
					
				buffer.AppendFormat("  · {0,-30} : {1}",
					"InstallationDirectory",
					status.InstallationDirectory);
				buffer.AppendLine();

				buffer.AppendFormat("  · {0,-30} : {1}",
					"FileName", 
					status.FileName);
				buffer.AppendLine();

				ic.Print("D4464-05: database library (libdb) status:\n" + 
					buffer?.ToString());
			}
			else
			{
				ic.Print("W4464-07: database library (libdb) status: not available");
			}
		}
	}
}
