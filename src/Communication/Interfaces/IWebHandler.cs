namespace Communication.Interfaces
{
	/// <summary>
	/// A handler mapped under a path prefix.
	/// </summary>
	public interface IWebHandler
	{
		/// <summary>
		/// The path prefix the handler is mapped under; null means "/".
		/// </summary>
		string Prefix { get; }
	}
}
