namespace Communication.Server.DIGID.Messages
{
	/// <summary>
	/// The operation a <see cref="HandshakeRequest"/> asks of the handshake server (its "op", by name).
	/// </summary>
	public enum HandshakeOpCode
	{
		challenge
	}
}
