using System;

namespace Communication.Interfaces
{
	/// <summary>
	/// The browser session a request belongs to: its identifier, its life time and its manifest.
	/// </summary>
	public interface IWebBrowserSession : IWebBrowserSessionToManager
	{
		/// <summary>
		/// The session identifier as text (the cookie value).
		/// </summary>
		string ID { get; }

		/// <summary>
		/// The session identifier (32 bytes).
		/// </summary>
		byte[] SessionIdentifier { get; }

		/// <summary>
		/// Whether the session may serve requests (not expired, failed or loading).
		/// </summary>
		bool IsActive { get; }

		DateTime ExpirationTime { get; }

		SessionManifest Manifest { get; }

		/// <summary>
		/// Attaches a service (or the manifest) to the session.
		/// </summary>
		void Attach(object service);

		/// <summary>
		/// Starts the session as a new, blank one.
		/// </summary>
		void SetBlank();
	}
}
