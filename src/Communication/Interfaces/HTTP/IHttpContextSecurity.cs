namespace Communication.Interfaces.HTTP
{
	/// <summary>
	/// The security a connection established: what the server's client certificate check gave.
	/// </summary>
	public interface IHttpContextSecurity
	{
		/// <summary>
		/// The security context the certificate check returned, or null.
		/// </summary>
		object SecurityContext { get; }
	}
}
