namespace SOLDATRA.Parser
{
	/// <summary>
	/// Creates the SQL compiler of an engine; an engine that answers the parser's callbacks gets
	/// them.
	/// </summary>
	internal class SQLCompilerFactory
	{
		public ISQLCompiler CreateParser(object engine)
		{
			return new SQLCompiler(engine as ISQLParserEngineCallback);
		}
	}
}
