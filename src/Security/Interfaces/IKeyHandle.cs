namespace Security.Interfaces
{
	/// <remarks>
	/// Base interface for key secrets.
	/// </remarks>
	public interface IKeyHandle
	{
	}
}
