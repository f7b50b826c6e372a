/*
 * Groups a shell command's text, its instruction object and two boolean options, NoThrow and
 * WantOutput.
 */
using DORLERIA.Shell.Abstract;

namespace DORLERIA.Shell.Data
{
	public class ShellCommandParameters
	{
		#region Data

		public string CommandText;

		public IInstruction Instruction;

		public bool NoThrow;

		public bool WantOutput;

		#endregion
	}
}
