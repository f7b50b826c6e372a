namespace Security.ECAP.States;

/// <summary>
/// Marks protocol states in which the peer's implicit signature (challenge or response) is validated.
/// </summary>
internal interface AcceptValidation
{
}
