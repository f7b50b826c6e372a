using DORLERIA.Converters;

using Security.Context;

namespace DRATAVEL.Security
{
	/// <summary>
	/// Signer references of security contexts.
	/// </summary>
	public static class SecurityContextExtensions
	{
		/// <summary>
		/// The signer the context signs attachments as: a trusted name with its key identifier as
		/// they stand; any other name parsed as a qualified user name ("name/KEYID").
		/// </summary>
		public static SignerReference GetSignerReference (this ISecurityContext security)
		{
			if (security.IsTrustedName)
			{
				return new SignerReference
				{
					UserName = security.UserName,
					KeyIdentifier = security.KeyIdentifier,
				};
			}

			return QualifiedUserNameConverter.Parse (security.UserName);
		}
	}
}
