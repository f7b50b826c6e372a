namespace SOLDATRA.Parser
{
	/// <summary>
	/// What the parser asks of the engine that runs it.
	/// </summary>
	public interface ISQLParserEngineCallback
	{
	}
}
