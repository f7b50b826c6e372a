namespace Security.Interfaces.Authentication
{
	/// <summary>
	/// The result of a password authentication against a host.
	/// </summary>
	public interface IPasswordContextCredentials
	{
		SecurityMethod Method { get; }

		ISecurityPrincipal HostIdentity { get; }

		string AuthenticatedName { get; }
	}
}
