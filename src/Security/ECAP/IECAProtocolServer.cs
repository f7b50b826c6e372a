namespace Security.ECAP
{
    /// <summary>
    /// Marks the server role of the ECAP protocol.
    /// </summary>
    internal interface IECAProtocolServer
    {
    }
}
