namespace Security.Interfaces
{
	/// <summary>
	/// Carries a request to a remote principal and returns its response.
	/// </summary>
	public interface IRemotePrincipalTerminal
	{
		object Transact(object request);
	}
}
