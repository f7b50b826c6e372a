namespace DRATAVEL.Security
{
	/// <summary>
	/// Signs and verifies the to-be-signed encoding of an attachment with the key named by its
	/// key identifier.
	/// </summary>
	public interface IAttachmentSigner
	{
		byte[] Sign (string keyid, byte[] tobesigned);
		bool Verify (string keyid, byte[] tobesigned, byte[] verifydata);
	}
}
