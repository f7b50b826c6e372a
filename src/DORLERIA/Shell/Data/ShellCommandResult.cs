/*
 * Holds a shell command's output text, its exception and a session-terminated flag.
 */
using System;

namespace DORLERIA.Shell.Data
{
	public class ShellCommandResult
	{
		#region Data

		public string Content;

		public Exception Error;

		public bool SessionTerminated;

		#endregion
	}
}
