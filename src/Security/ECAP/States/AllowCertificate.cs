namespace Security.ECAP.States;

/// <summary>
/// Marks protocol states that let a certificate element pass without loading it.
/// </summary>
internal interface AllowCertificate
{
}
