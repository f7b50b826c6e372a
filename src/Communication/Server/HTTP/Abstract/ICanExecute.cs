namespace Communication.Server.HTTP.Abstract
{
	/// <summary>
	/// Marks a state in which the request may be executed.
	/// </summary>
	public interface ICanExecute
	{
	}
}
