using System;
using SOLDATRA.LogicalSchema;
using SOLDATRA.Op.Load;
using SOLDATRA.PhysicalSchema;
using SOLDATRA.DataTypes.Abstract;

namespace SOLDATRA.LogicalSchema
{
	/// <summary>
	/// Logical schema contract: IDataType.
	/// </summary>
	public interface IDataType
	{
		DataTypeIdentifier TypeID { get; }
		DataTypeIdentifier SerializeAsTypeID { get; }
		string TypeName { get; }
		Int32 FixedPartLength { get; }
		Int32 MaximumLength { get; }
		Int32 MaximumAllowableLength { get; }
		Boolean HasLengthSpecification { get; }
		Boolean RequiresLengthSpecification { get; }
		Boolean IsImage { get; }
		Type GetRuntimeType();
		Boolean IsUndefined { get; }
		DataType WithMaximumLength(Int32 length);
		Object ExtractRecordValue(byte[] buffer, Int32 offset);
		Object ExtractBareValue(byte[] buffer);
		string GetReparseableString();
		LoadInstruction DefaultValueLoadInstruction();
		void SetMaximumLength(Int32 maxlength);
		bool SupportsOperator(IOperator op);
		int GetMemorySpaceRequired();
		Int32 ExtractInt32(byte[] buffer, Int32 offset);
		Int64 ExtractInt64(byte[] buffer, Int32 offset);
	}
}
