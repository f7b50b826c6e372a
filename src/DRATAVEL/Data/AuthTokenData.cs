/*
 * Carries an access token and its ExpiresIn value, defaulting to null and zero.
 */
using Common;

namespace DRATAVEL.Data
{
	public class AuthTokenData
	{
		public string AccessToken = null;
		public int ExpiresIn = 0;

		public AuthTokenData() { }
	}
}
