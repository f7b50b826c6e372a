namespace Communication.Interfaces
{
	/// <summary>
	/// Marks values a session may store (the session data serializer writes them).
	/// </summary>
	public interface IWebSessionSerializable
	{
	}
}
