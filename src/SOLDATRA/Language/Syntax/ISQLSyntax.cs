namespace SOLDATRA.Language.Syntax
{
	/// <summary>
	/// A statement syntax: parses the tokens after its keywords.
	/// </summary>
	internal interface ISQLSyntax
	{
		object Parse(ISQLParserContext reader);
	}
}
