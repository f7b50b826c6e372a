using System;
using System.Security.Cryptography.X509Certificates;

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
