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
		/// Gets the principal that acts for the remote side (its delegate), or null when the remote
		/// side acts for itself.
		/// </summary>
		ISecurityPrincipal Interactor { get; }

		/// <summary>
		/// Gets whether the remote side authenticated as a device.
		/// </summary>
		bool IsDevice { get; }
	}
}
