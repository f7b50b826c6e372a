namespace SOLDATRA.PhysicalSchema
{
	/// <summary>
	/// Marks a data type that is sent to the library as another type (its SerializeAsTypeID).
	/// </summary>
	public interface IDataTypeAlias
	{
	}
}
