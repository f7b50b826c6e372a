namespace Security.Interfaces.Authentication
{
	/// <summary>
	/// The principals of a completed authentication.
	/// </summary>
	public interface IAuthenticationContextCredentials
	{
		ISecurityPrincipal Local { get; }

		ISecurityPrincipal Remote { get; }

		/// <summary>
		/// Gets whether the remote side authenticated as a device.
		/// </summary>
		bool IsDevice { get; }
	}
}
