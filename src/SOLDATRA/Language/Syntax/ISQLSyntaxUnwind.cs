namespace SOLDATRA.Language.Syntax
{
	/// <summary>
	/// A syntax that closes open blocks on the parser stack before it parses.
	/// </summary>
	public interface ISQLSyntaxUnwind
	{
		System.Func<object, bool> GetUnwindCondition();
	}
}
