using System;

namespace Security.Interfaces
{
	/// <summary>
	/// One side of a security protocol exchange: Start yields the first message of an initiator,
	/// Process takes the peer's message and yields the answer (null when there is none).
	/// </summary>
	public interface ISecurityProtocolTerminal : IDisposable
	{
		object Identifier { get; }

		SecurityProtocolDisposition Disposition { get; }

		object Start();

		object Process(object m);

		void SetParameter(string key, object value);

		object GetResult(string key);
	}
}
