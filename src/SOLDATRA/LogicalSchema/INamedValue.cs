namespace SOLDATRA.LogicalSchema
{
	/// <summary>
	/// A value that carries a result column name, such as an expression labelled with AS.
	/// </summary>
	public interface INamedValue
	{
		string Name { get; }
	}
}
