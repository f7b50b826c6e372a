namespace Security.Serialization
{
	/// <summary>
	/// Contains cryptogram argument data.
	/// (C1,C2) - cryptogram data
	/// (Q) - (optional) an additional output value
	/// </summary>
	public class KeyEncryptionCryptogramInformation
	{
		/// <summary>
		/// Serialize writes these fields in the order C1, C2, Q.
		/// </summary>
		public byte[] C1;
		public byte[] C2;
		public byte[] Q;
	}
}
