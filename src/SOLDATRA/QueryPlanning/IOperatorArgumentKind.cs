namespace SOLDATRA.QueryPlanning
{
	/// <summary>
	/// An operator that can bound an index search; permutation 0 has the column on the left.
	/// </summary>
	public interface IOperatorArgumentKind
	{
		ArgumentKind GetKind(int permutation);
	}
}
