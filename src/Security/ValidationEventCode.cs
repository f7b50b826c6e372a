namespace Security
{
	/// <summary>
	/// What a validation event is about.
	/// </summary>
	public enum ValidationEventCode
	{
	}
}
