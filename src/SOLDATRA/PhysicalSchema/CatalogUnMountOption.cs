namespace SOLDATRA.PhysicalSchema
{
	/// <summary>
	/// Whether CatalogUnMount releases the current catalog or the one named by its operand.
	/// </summary>
	public enum CatalogUnMountOption
	{
		Current = 0,
		ByName = 1,
	}
}
