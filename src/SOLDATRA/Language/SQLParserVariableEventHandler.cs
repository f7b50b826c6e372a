namespace SOLDATRA.Language
{
	/// <summary>
	/// Answers the parser's request for an environment variable by setting the Value of its args.
	/// </summary>
	public delegate void SQLParserVariableEventHandler(object sender, SQLParserVariableEventArgs e);
}
