namespace Security.Interfaces.Authentication
{
	/// <summary>
	/// An authentication context that ends with a user name and a password.
	/// </summary>
	public interface IAuthenticationContextWithPassword : IAuthenticationContext2
	{
		string GetUserName();

		IKeyHandle GetPassword();
	}
}
