namespace SOLDATRA.Parser
{
	/// <summary>
	/// The SQL compiler of an engine: it keeps the catalog read from the schema text and compiles
	/// SQL batches against it into code for the library.
	/// </summary>
	public interface ISQLCompiler
	{
		LogicalSchema.ICatalog Catalog { get; }
		void ParseSchema(string sql);
		Interfaces.IDataEngineCodelet GenerateDynamicCode(PhysicalSchema.SQLCompilerParameters p);
		event Language.SQLParserVariableEventHandler EnvironmentVariableRequested;
	}
}
