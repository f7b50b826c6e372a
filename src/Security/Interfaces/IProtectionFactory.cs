namespace Security.Interfaces
{
	/// <summary>
	/// Creates protections keyed from this object, with the method chosen by kind.
	/// </summary>
	public interface IProtectionFactory
	{
		ISecurityProtocolProtection CreateProtocolProtection(object tweak, object kind);

		ISecurityStreamProtection CreateStreamProtection(object tweak, object kind);
	}
}
