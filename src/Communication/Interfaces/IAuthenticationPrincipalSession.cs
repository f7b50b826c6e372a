namespace Communication.Interfaces
{
	/// <summary>
	/// A session that carries the identity it was authenticated with.
	/// </summary>
	public interface IAuthenticationPrincipalSession
	{
		object Identity { get; }
	}
}
