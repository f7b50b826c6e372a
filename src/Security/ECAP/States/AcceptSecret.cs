namespace Security.ECAP.States;

/// <summary>
/// Marks protocol states in which the shared secret may be computed.
/// </summary>
internal interface AcceptSecret
{
}
