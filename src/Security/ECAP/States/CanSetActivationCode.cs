namespace Security.ECAP.States;

/// <summary>
/// Marks protocol states that take an activation code from the user.
/// </summary>
internal interface CanSetActivationCode
{
}
