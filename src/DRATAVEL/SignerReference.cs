namespace DRATAVEL
{
	/// <summary>
	/// Names a signer of an attachment: the user and the identifier of the key the user signs with.
	/// </summary>
	public class SignerReference
	{
		public string UserName { get; set; }
		public string KeyIdentifier { get; set; }
	}
}
