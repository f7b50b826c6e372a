namespace SOLDATRA.PhysicalSchema
{
	/// <summary>
	/// Type identifiers shared with the native library; they fit the five low bits of an instruction's flags field.
	/// </summary>
	public enum DataTypeIdentifier
	{
		Undefined = 0,
		BIT = 1,
		INT = 2,
		BIGINT = 3,
		FLOAT = 4,
		DATETIME = 5,
		BINARY = 6,
		VARBINARY = 7,
		VARCHAR = 8,
		TEXT = 9,
		IMAGE = 10,
		NETWORK_CHAR = 11,
		NETWORK_BINARY = 12,
		BasicLimit = 13,
	}
}
