namespace Security.Interfaces
{
	/// <summary>
	/// Key handle that yields a password.
	/// </summary>
	public interface IPasswordKeyHandle : IKeyHandle
	{
		byte[] GetPassword();
	}
}
