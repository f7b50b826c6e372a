namespace Security.ECAP
{
    /// <summary>
    /// Marks the client role of the ECAP protocol.
    /// </summary>
    internal interface IECAProtocolClient
    {
    }
}
