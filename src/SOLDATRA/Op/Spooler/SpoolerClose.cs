/*
 * Single-class spooler instruction that meets ICursorRelease by returning its SpoolerCreate as the
 * allocating instruction, and inherits its emission.
 */
using System;
using SOLDATRA.Op.Abstract;
using SOLDATRA.Interfaces;

namespace SOLDATRA.Op.Spooler
{
	[Opcode(OpcodeClass.Single)]
	internal class SpoolerClose : SpoolerSubsequentInstruction, ICursorRelease
	{
		ICursorAllocate ICursorRelease.Open
		{
			get { return this.Open; }
		}

		public SpoolerClose(SpoolerCreate open)
			: base(open)
		{
			// nothing
		}
	}
}
