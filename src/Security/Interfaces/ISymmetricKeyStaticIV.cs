namespace Security.Interfaces
{
	/// <summary>
	/// Symmetric key that comes with a fixed initialization vector.
	/// </summary>
	public interface ISymmetricKeyStaticIV
	{
		/// <summary>
		/// Fills iv with the initialization vector.
		/// </summary>
		void GetIV(byte[] iv);
	}
}
