namespace Security.ECAP.States;

/// <summary>
/// Marks protocol states that load the peer's certificate and bind the peer.
/// </summary>
internal interface AcceptCertificate
{
}
