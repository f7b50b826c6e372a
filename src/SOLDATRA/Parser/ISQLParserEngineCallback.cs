namespace SOLDATRA.Parser
{
	/// <summary>
	/// What the parser asks of the engine that runs it.
	/// </summary>
	public interface ISQLParserEngineCallback
	{
		Interfaces.IDataEngineCodelet GenerateDynamicCode(System.Collections.Generic.IEnumerable<Interfaces.IParameterInfo> parameters, string sql, SQLParserOptions options);
	}
}
