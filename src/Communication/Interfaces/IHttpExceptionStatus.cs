namespace Communication.Interfaces
{
	/// <summary>
	/// An exception that carries the HTTP status to answer with.
	/// </summary>
	public interface IHttpExceptionStatus
	{
		int Status { get; }
	}
}
