using System;

namespace SOLDATRA.PhysicalSchema
{
	/// <summary>
	/// Operand of the CallVarg instruction, written field by field in this order.
	/// </summary>
	public struct VM_CALL_VARG
	{
		public UInt32 FunctionIdentifier;
		public UInt16 ResultDataType;
		public UInt16 ArgumentCount;
	}
}
