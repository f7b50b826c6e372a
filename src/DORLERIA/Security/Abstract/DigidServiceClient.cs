/*
 * Base class for HTTP clients of a DIGID service. It holds an access token, a target location and
 * a cookie container. It builds one HttpClientHandler on first use and wires that handler to the
 * cookie container. Each CreateHttpClient call wraps that shared handler without owning it and
 * adds a bearer header when a token is set. Cookies must be assigned before the handler is first
 * used, and Dispose releases the handler only if it was ever created.
 */
using System;
using System.IO;
using System.Net;
using System.Data;
using System.Security;
using System.Security.Cryptography;

using Common;

using System.Net.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DORLERIA.Security.Abstract
{
	// the service for DIGID
	public abstract class DigidServiceClient : IDisposable
	{
		public override string ToString() => GetType().Name;

		/// <summary>
		/// Logs at debug level only when the condition is true; the header pads this client's type
		/// name to 30 characters.
		/// </summary>
		protected void Trace(bool condition, string message, params object[] data)
		{
			if (condition)
			{
				Log.Create(LogSeverity.debug)
					.WithHeader("[{0,-30}] {1}", this, message)
					.WithData(data)
					.Submit();
			}
		}

		protected void Warning(bool condition, string message, params object[] data)
		{
			if (condition)
			{
				Log.Create(LogSeverity.warning)
					.WithHeader("[{0,-30}] {1}", this, message)
					.WithData(data)
					.Submit();
			}
		}
		public virtual bool Verbose => false;


		private readonly Lazy<CookieContainer> _privatecookies;
		private readonly Lazy<HttpClientHandler> _httphandler;

		public string AccessToken { get; set; } 

		public Uri Location { get; set; }
		public string URI => this.Location?.ToString() ?? string.Empty;

		private CookieContainer _givencookies;
		public CookieContainer Cookies
		{
			// Returns the assigned container if there is one, otherwise a private container
			// created on first access; assigning null falls back to the private one.
			get => _givencookies ?? _privatecookies.Value;
			set => _givencookies = value;
		}

		protected HttpClientHandler HttpHandler => _httphandler.Value;

		public DigidServiceClient()
        {
			_privatecookies = new Lazy<CookieContainer>(() => new CookieContainer());
			_httphandler = new Lazy<HttpClientHandler>(ValidateHttpHandler);
		}

		HttpClientHandler ValidateHttpHandler()
        {
			var clihandler = new HttpClientHandler();
			clihandler.AllowAutoRedirect = true;

			// The handler reads Cookies once, when it is created, so a container assigned later
			// never reaches it.
			clihandler.CookieContainer = this.Cookies;
			clihandler.UseCookies = true;

			return clihandler;
		}

		public void Dispose()
        {
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
        {
			// Checking IsValueCreated avoids building a handler only to dispose it.
			if (disposing && _httphandler.IsValueCreated)
			{
				_httphandler.Value.Dispose();
			}
		}

		protected string GetAuthHeaderName()
		{
			// check the uri string
			return URI.StartsWith("https://userstore.example") ? "X-Authorization" : "Authorization";
		}

		////	https://docs.microsoft.com/en-us/dotnet/api/system.net.http.httpclient?view=net-5.0

		protected string CreateNonce(int bytes)
        {
			var rnd = new byte[bytes];
			// Fills the buffer from the cryptographic generator, and ToHex turns it into text.
			using (var csp = RandomNumberGenerator.Create()) { csp.GetBytes(rnd); }
			return rnd.ToHex();
		}

		protected HttpClient CreateHttpClient()
        {
			// Passing false keeps the shared handler alive when a returned HttpClient is disposed;
			// only Dispose(bool) releases it.
			var httpcli = new HttpClient(this.HttpHandler, false);
			if (!string.IsNullOrWhiteSpace(this.AccessToken))
			{
				httpcli.DefaultRequestHeaders.Add(this.GetAuthHeaderName(), $"Bearer {this.AccessToken}");
			}
			else 
			{
				// With no usable token the client is still returned; only a warning is logged.
				Warning(true, $"W4988-12: DIGID service {this.Location?.ToString().Quote()} client may need access-token.");
			}
			return httpcli;
		}
	}
}
