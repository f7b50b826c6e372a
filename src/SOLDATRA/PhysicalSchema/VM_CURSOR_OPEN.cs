using System;

namespace SOLDATRA.PhysicalSchema
{
	/// <summary>
	/// Operand of the CursorOpen and SchemaDropTable instructions, written field by field in this
	/// order.
	/// </summary>
	public struct VM_CURSOR_OPEN
	{
		public UInt16 SchemaID;
		public UInt16 TableID;
		public UInt16 IndexNumber;
		public Int16 StackIndex;
	}
}
