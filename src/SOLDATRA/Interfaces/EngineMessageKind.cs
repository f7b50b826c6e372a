namespace SOLDATRA.Interfaces
{
	/// <summary>
	/// Kinds of messages an engine result carries; the schema text read back from the library is one.
	/// </summary>
	public enum EngineMessageKind
	{
		SchemaOutput = 0,
	}
}
