namespace Communication.Server.HTTP.Implementation.Session
{
	/// <summary>
	/// Marks a session state in which entering or leaving invalidates what the session holds of its target.
	/// </summary>
	public interface IInvalidateTargetOnEntryOrExit
	{
	}
}
