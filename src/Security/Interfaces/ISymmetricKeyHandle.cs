namespace Security.Interfaces
{
	/// <summary>
	/// Key handle holding a symmetric key.
	/// </summary>
	public interface ISymmetricKeyHandle : IKeyHandle
	{
		byte[] GetKey();
	}
}
