namespace Communication.Interfaces
{
	/// <summary>
	/// The handling of one DAV request method.
	/// </summary>
	public interface IDAVAction
	{
		void Execute();
	}
}
