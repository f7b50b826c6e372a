namespace SOLDATRA.Language
{
	/// <summary>
	/// An element that reserves the variables its code needs before the procedure is generated.
	/// </summary>
	internal interface IAllocateVariables
	{
		void AllocateVariables(StatementContext context);
	}
}
