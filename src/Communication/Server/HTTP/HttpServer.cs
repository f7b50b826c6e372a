using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using Common;
using Communication.Interfaces;
using Communication.Interfaces.HTTP;
using Communication.Server.HTTP.Abstract;


namespace Communication.Server.HTTP
{
	/// <summary>
	/// Represents an HTTP server.
	/// </summary>
	[ObjectFactory(-1)]
	public class HttpServer : Implementation.Server.HttpServer0Z, IHttpServer
	{
		// wrapperfactory
		private readonly Lazy<IHttpHandlerWrapperFactory> _factory;
		private readonly TimerScheduler _timers;

		private SslProtocols _protocols;

		/// <inheritdoc />
		public override IHttpHandlerWrapperFactory WrapperFactory
		{
			// The factory is built on first access through the overridable CreateWrapperFactory.
			// Lazy's default thread-safe mode builds it only once.
			get { return this._factory.Value; }
		}

		/// <inheritdoc />
		public IEnumerable<HttpHandlerMapping> HandlerMappings => this.QueueEvent(new GetHandlerMappingsEvent()).WaitAndValidate().Results;

		/// <summary>
		/// Gets/Sets the session manager instance associated with this server.
		/// </summary>
		public object SessionManager { get; set; }

		/// <summary>
		/// Gets/Sets a value indicating whether or not to disable applying throttle-rules for a single client.
		/// </summary>
		public bool DisablePerClientThrottle { get; set; }

		/// <summary>
		/// Gets/Sets a value indicating whether or not to enable reading timeout.
		/// </summary>
		public bool EnableReceiveTimeout { get; set; }

		/// <summary>
		/// Gets/Sets a value indicating whether or not to enable sending timeout.
		/// </summary>
		public bool EnableSendTimeout { get; set; }

		/// <summary>
		/// Gets/Sets a value indicating whether or not to enable executing timeout.
		/// </summary>
		public bool EnableExecuteTimeout { get; set; }

		/// <summary>
		/// Gets/Sets a value indicating whether or not to enable proxy header processing
		/// via the http context.
		/// </summary>
		public bool EnableProxyHeaders { get; set; }

		/// <summary>
		/// Gets/Sets a value representing the spooling label to be used in the monitoring interface
		/// elements.
		/// </summary>
		public String Label { get; set; }

		/// <inheritdoc />
		public sealed override HttpServer Server => this;

		/// <inheritdoc />
		public sealed override TimerScheduler Timers => this._timers;

		/// <inheritdoc />
		public sealed override SslProtocols Protocols => this._protocols;

		public event HttpCertificateEventHandler ClientCertificateValidator;

		public HttpServer()
		{
			this._timers = new TimerScheduler();
			// The default protocol set is TLS 1.0, 1.2 and 1.3.
			this._protocols = SslProtocols.Tls | SslProtocols.Tls12 | SslProtocols.Tls13;
			this._factory = new Lazy<IHttpHandlerWrapperFactory>(this.CreateWrapperFactory);

			// default to enabled
			this.DisablePerClientThrottle = true;
			this.EnableReceiveTimeout = true;
		}

		/// <summary>
		/// Override this to supply another wrapper factory. It runs once, on first use of
		/// WrapperFactory.
		/// </summary>
		protected virtual IHttpHandlerWrapperFactory CreateWrapperFactory()
		{
			IHttpHandlerWrapperFactory factory = new HttpHandlerWrapperFactory();
			return factory;
		}

		/// <inheritdoc />
		public sealed override void Start() => this.QueueEvent(new StartEvent()).WaitAndValidate();

		/// <inheritdoc />
		public sealed override void Stop() => this.QueueEvent(new StopEvent());

		public void AddHandlerMapping(string path, object routehandler)
		{
			var ev = new AddHandlerMappingEvent(path, routehandler);
			// While IsProcessing is true, the mapping is applied directly instead of being queued
			// and awaited.
			if (this.IsProcessing)
				this.ProcessAddHandlerMapping(ev);
			else
				this.QueueEvent(ev).WaitAndValidate();
		}

		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Stop and DisposeEvent are only queued, in that order, without waiting. disposing is not
		/// consulted.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			this.Stop();
			this.QueueEvent(new DisposeEvent());
		}

		internal void UnRegister(HttpContextLocal context)
		{
			this.QueueEvent(new UnRegisterContextEvent(context));
		}

		/// <summary>
		/// Validates a client certification.
		/// </summary>
		internal bool ValidateClientCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
		{
			// A null certificate is accepted. A non-null one must be marked IsTrusted by a
			// ClientCertificateValidator handler, or the call throws.
			if (certificate != null)
			{
				Trace("checking client certificate (" + certificate.Subject + ")/" + certificate.GetCertHashString() + " ...");

				var args = new HttpCertificateEventArgs();
				// Certificates that are not X509Certificate2 reach the handlers as null.
				args.Certificate = certificate as X509Certificate2;
				this.ClientCertificateValidator?.Invoke(this, args);
				if (!args.IsTrusted)
					throw new Exception("E2157-20: certificate " + certificate.Subject + "/" + certificate.GetCertHashString() + " is not trusted.");
			}
			// Never returns false: rejection happens only by exception.
			return true;
		}

		internal void QueueExecute(HttpContextLocal context)
		{
			// Runs TriggerExecute on the calling thread.
			context.TriggerExecute();
		}
	}
}
