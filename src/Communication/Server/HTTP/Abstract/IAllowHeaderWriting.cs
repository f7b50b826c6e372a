namespace Communication.Server.HTTP.Abstract
{
	/// <summary>
	/// Marks a state in which response headers may still be changed.
	/// </summary>
	public interface IAllowHeaderWriting
	{
	}
}
