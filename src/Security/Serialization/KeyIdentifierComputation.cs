using Common;
using Security.Foundation;

namespace Security.Serialization
{
	/// <summary>
	/// The identifier is the 20-byte SHA-1 of the SubjectPublicKeyInfo encoding. Changing the point
	/// encoding passed to Compress changes every identifier.
	/// </summary>
	internal static class KeyIdentifierComputation
	{
		/// <summary>
		/// Compute the 160-bit key identifier.
		/// </summary>
		public static byte[] ComputeKeyIdentifier(this ECPoint point)
		{
			// 160-bit SHA-1 on the RFC 5480 encoded public key value.
			return Rfc5480Encoding.EncodePublicKey(point.Curve.Domain.OID, point.Compress(false)).ToSHA1();
		}
	}
}
