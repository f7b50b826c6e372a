namespace Security.ECAP.States;

/// <summary>
/// Marks authority states in which the issued certificate may be published.
/// </summary>
internal interface AuthorityCanPublish
{
}
