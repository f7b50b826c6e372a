/*
 * Data carriers for client certificate validation: the certificate, chain and client IP go in, and
 * an accept flag with an attached context comes back.
 */
using System.Numerics;
using System.Net.Sockets;
using System.Collections.Concurrent;
using System.Security.Cryptography.X509Certificates;

namespace Communication.Server.HTTP.Data
{
	public class CertificateValidationParameters
	{
		public X509Certificate Certificate;
		public X509Chain Chain;
		public string ClientIP;

		public CertificateValidationParameters()
		{
		}
	}

	public class CertificateValidationResult
	{
		public bool Accepted;
		/// <summary>
		/// This is typed as object, so readers must cast it to whatever the validator stored.
		/// </summary>
		public object SecurityContext;
	}
}
