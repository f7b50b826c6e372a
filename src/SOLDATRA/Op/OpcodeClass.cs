namespace SOLDATRA.Op
{
	/// <summary>
	/// The class field of an instruction word (bits 30-31): Single carries its index in the length
	/// field, Double is followed by one 4-byte word, and Variable by length bytes of data padded to 4.
	/// </summary>
	public enum OpcodeClass
	{
		Single = 0,
		Double = 1,
		Variable = 2,
	}
}
