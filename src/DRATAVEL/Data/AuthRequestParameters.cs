/*
 * Extends CertificateParameters with a client IP address, null by default.
 */
using Serialization.OBTANOR;

namespace DRATAVEL.Data
{
	public class AuthRequestParameters : CertificateParameters
	{
		public string ClientIP = null;

		public AuthRequestParameters() { }
	}
}
