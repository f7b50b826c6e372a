namespace SOLDATRA.Language.Functions
{
	/// <summary>
	/// Built-in functions of the library; a function name is parsed by matching a member name, ignoring case, and the value goes to the library as the function ID.
	/// </summary>
	public enum FunctionIdentifier
	{
		Undefined = 0,
		CONVERT = 1,
	}
}
