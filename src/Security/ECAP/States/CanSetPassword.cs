namespace Security.ECAP.States;

/// <summary>
/// Marks protocol states that take a password from the user.
/// </summary>
internal interface CanSetPassword
{
}
