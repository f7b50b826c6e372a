namespace Security.ECAP
{
    using Security.Interfaces;
    using global::Serialization.BER;

    /// <summary>
    /// Turns ECAP messages into the BER bytes a terminal exchanges with its peer, and back; see
    /// ECAPBERSerializer for the types it knows.
    /// </summary>
    internal class ECAPMessageBERSerializer : BERSerializer, ISecurityProtocolSerializer
    {
        public ECAPMessageBERSerializer() : base(ECAPBERSerializer.GetProtocolTypes())
        {
        }
    }
}
