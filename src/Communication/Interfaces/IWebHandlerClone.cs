namespace Communication.Interfaces
{
	/// <summary>
	/// A handler that serves as a prototype: each request gets its own copy.
	/// </summary>
	public interface IWebHandlerClone : IWebHandler
	{
		object Clone();
	}
}
