using System;
using System.Net;
using System.Security.Cryptography.X509Certificates;

using Communication.Server.HTTP.Data;

namespace Communication.Server.HTTP.Implementation.Server
{
	/// <summary>
	/// The server certificate: when one is set, every connection is wrapped in TLS.
	/// </summary>
	public abstract class HttpServer07Security : HttpServer04Contexts
	{
		private object _certificate;
		private X509Certificate2 _loaded;

		/// <summary>
		/// An <see cref="X509Certificate"/>, or the path of a PKCS#12 file holding it (read on first
		/// use, again on each connection with UseCertificateReload).
		/// </summary>
		public override object ServerCertificate
		{
			get { return _certificate; }
			set { _certificate = value; _loaded = null; }
		}

		/// <summary>
		/// Asks the subclass's check about a client certificate; null when it gives no verdict.
		/// </summary>
		internal CertificateValidationResult CheckClientCertificate(X509Certificate certificate, X509Chain chain, EndPoint client)
		{
			var p = new CertificateValidationParameters { Certificate = certificate, Chain = chain, ClientIP = (client as IPEndPoint)?.Address.ToString() ?? client?.ToString() };
			return OnValidateClientCertificate(p);
		}

		/// <summary>
		/// The certificate a connection authenticates with.
		/// </summary>
		internal X509Certificate GetServerCertificate()
		{
			switch(_certificate)
			{
				case null:
					return null;
				case X509Certificate certificate:
					return certificate;
				case string path:
					if(_loaded == null || UseCertificateReload) _loaded = new X509Certificate2(path);
					return _loaded;
				default:
					throw new InvalidOperationException("E4992-18: HTTP server certificate [" + _certificate.GetType().Name + "] was not accepted.");
			}
		}
	}
}
