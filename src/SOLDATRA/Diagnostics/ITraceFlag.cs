namespace SOLDATRA.Diagnostics
{
	/// <summary>
	/// Marks a trace category type for ClassTrace.
	/// </summary>
	public interface ITraceFlag
	{
	}
}
