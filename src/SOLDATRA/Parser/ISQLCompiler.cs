namespace SOLDATRA.Parser
{
	/// <summary>
	/// The SQL compiler an engine uses.
	/// </summary>
	public interface ISQLCompiler
	{
	}
}
