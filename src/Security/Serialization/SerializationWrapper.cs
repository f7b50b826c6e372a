using System;
using Security.Interfaces;
using Security.Serialization;

namespace Security.Serialization
{
	/// <summary>
	/// Stage for serialization at the bottom of transact stack. 
	/// Transports only binary data over the block.
	/// </summary>
	internal class SerializationWrapper : ISecurityProtocolTerminal, IDisposable
	{
		/// <summary>
		/// Get the serializer for this wrapper.
		/// </summary>
		private ISecurityProtocolSerializer Serializer { get; }
		/// <summary>
		/// Get the wrapped terminal.
		/// </summary>
		internal ISecurityProtocolTerminal Terminal { get; }

		/// <summary>
		/// Create a stage on top of the specified principal.
		/// </summary>
		/// <param name="terminal">Principal under the (wrapper) interface.</param>
		public SerializationWrapper(ISecurityProtocolTerminal terminal, ISecurityProtocolSerializer serializer)
		{
			// Both the terminal and the serializer are required.
			Terminal = terminal ?? throw new ArgumentNullException();
			Serializer = serializer ?? throw new ArgumentNullException();
		}
		#region IDisposable
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		protected virtual void Dispose(bool disposing)
		{
			// The wrapper owns the wrapped terminal and disposes it whatever the disposing flag.
			Terminal.Dispose();
		}
		#endregion

		public object Identifier
		{ get { return Terminal.Identifier; } }
		public SecurityProtocolDisposition Disposition
		{ get { return Terminal.Disposition; } }

		/// <summary>
		/// Start the wrapped terminal and serialize its first message.
		/// </summary>
		public object Start()
		{
			// The first message is serialized the same way every later response is.
			return Serializer.Serialize(Terminal.Start());
		}
		/// <summary>
		/// Deserialize the message, process it and serialize the response.
		/// </summary>
		public object Process(object m)
		{
			// A null passes through unserialized in both directions. A non-null message must be a
			// byte array, or the cast throws.
			var deserializedmessage = m == null ? null : Serializer.Deserialize((byte[])m);
			var response = Terminal.Process(deserializedmessage);
			var serializedresponse = response == null ? null : Serializer.Serialize(response);
			return serializedresponse;
		}

		/// <summary>
		/// Parameters and results go straight to the terminal without serialization.
		/// </summary>
		public void SetParameter(string key, object value) => Terminal.SetParameter(key, value);
		public object GetResult(string key) => Terminal.GetResult(key);
	}
}
