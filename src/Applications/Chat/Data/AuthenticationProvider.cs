namespace Applications.Chat.Data
{
	/// <summary> Container for information about an external authentication provider. </summary>
	public class AuthenticationProvider
	{
		/// <summary> The key used to identifier a provider. </summary>
		public string Key;
		/// <summary> Provides URI of an image/icon that is to be associated with the provider. </summary>
		public string Logo;
		/// <summary> A statement headline that respresented the provider. </summary>
		public string Header;
		/// <summary> Provides a lengthy description of the provider. </summary>
		public string Description;
		/// <summary> Describes the authentication method used by the provider. </summary>
		public string Method;
		/// <summary> The redirect URI used by the provider. </summary>
		public string RedirectURI;
	}
}
