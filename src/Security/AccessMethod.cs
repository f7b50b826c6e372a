namespace Security
{
	/// <summary>
	/// Kinds of access an access control collection grants, in rising order: a grant of one
	/// method also allows every method below it.
	/// </summary>
	public enum AccessMethod
	{
		Read,
		Write,
		Administer,
	}
}
