/*
 * Implements the monitor command, which ignores its tokens and prints, as a debug-formatted
 * object, the total and currently active operation counts from the shared IoContextMonitor
 * instance.
 */
using DORLERIA.Shell.Abstract;
using DORLERIA.Shell.Attributes;
using Common;
using System.Collections.Generic;

namespace DORLERIA.Shell.Model
{
	[CommandName("monitor")]
    class MonitorInstruction : InstructionModel
    {
		public static MonitorInstruction Parse(IEnumerable<string> tokens)
		{
			return new MonitorInstruction();
		}

		public override void Execute(IInstructionContext ic)
		{
			ic.Print(new
			{
				TotalOperations = Streams.Diagnostics.IoContextMonitor.Instance.TotalNumberOfOperations,
				ActiveOperations = Streams.Diagnostics.IoContextMonitor.Instance.NumberOfActiveOperations
			}.ToDebugString());
		}
	}
}
