namespace Applications.Chat.Data
{
	/// <summary> Container for authentication settings. </summary>
	public class AuthenticationSettings
	{
		/// <summary> The key used to identify the external authentication provider. </summary>
		public string ProviderKey;
		/// <summary> Name of the key container. </summary>
		public string KeyContainer;
		/// <summary> The protected password. </summary>
		public string ProtectedPassword;
		/// <summary> The repository uri which contain tokens. </summary>
		public string RepositoryURI;
	}
}
