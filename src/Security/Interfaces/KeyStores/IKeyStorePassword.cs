namespace Security.Interfaces.KeyStores
{
	/// <summary>
	/// Derives the password secret of a user from the login password.
	/// </summary>
	public interface IKeyStorePassword
	{
		Key LoadPasswordSecret(string upn, string password, byte[] a);
	}
}
