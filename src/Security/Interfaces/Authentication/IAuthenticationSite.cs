namespace Security.Interfaces.Authentication
{
	/// <summary>
	/// Something that carries an authentication (for example a web session).
	/// </summary>
	public interface IAuthenticationSite
	{
		object Authentication { get; }
	}
}
