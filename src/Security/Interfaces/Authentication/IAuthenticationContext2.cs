using System;

namespace Security.Interfaces.Authentication
{
	/// <summary>
	/// An authentication exchange: Process takes the peer's message and returns the answer (null
	/// when there is none); once ready, keys are derived from the agreed secret.
	/// </summary>
	public interface IAuthenticationContext2 : IServiceProvider
	{
		bool IsReady { get; }

		byte[] Process(byte[] m);

		/// <summary>
		/// Derives a key from the agreed secret; the arbitrator (a tweak) makes distinct keys.
		/// </summary>
		byte[] DeriveKey(byte[] arbitrator = null);
	}
}
