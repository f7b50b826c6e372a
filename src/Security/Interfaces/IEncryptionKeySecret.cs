namespace Security.Interfaces
{
	/// <summary>
	/// A symmetric secret that keys a protection as it is, without derivation.
	/// </summary>
	public interface IEncryptionKeySecret : IKeyHandle
	{
		byte[] GetSymmetricKey();
	}
}
