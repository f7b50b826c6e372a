using System.Collections.Generic;

namespace Applications.Chat.Data
{
	/// <summary> Container record for the authentication provider listing. </summary>
	public class AuthenticationProviderListing
	{
		/// <summary> Gets or sets the provider. </summary>
		public List<AuthenticationProvider> Providers;
		/// <summary> Gets or sets the settings. </summary>
		public AuthenticationSettings Settings;
	}
}
