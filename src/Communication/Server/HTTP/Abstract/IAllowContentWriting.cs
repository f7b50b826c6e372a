namespace Communication.Server.HTTP.Abstract
{
	/// <summary>
	/// Marks a state in which response content may be written.
	/// </summary>
	public interface IAllowContentWriting
	{
	}
}
