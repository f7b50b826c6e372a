using DRATAVEL;

namespace DORLERIA.Converters
{
    /// <summary>
    /// Splits a user name of the form "name/KEYID" (the base name and the Base32 key identifier of the
    /// user's certificate) into a signer reference.
    /// </summary>
    public static class QualifiedUserNameConverter
    {
        /// <summary>
        /// A signer reference of the name before the last '/' and the key identifier after it; a name
        /// without a key identifier is taken whole, with no key identifier.
        /// </summary>
        public static SignerReference Parse(string username)
        {
            SignerReference result = new SignerReference();
            int index = username?.LastIndexOf('/') ?? -1;
            if (index > 0 && index < username.Length - 1)
            {
                result.UserName = username.Substring(0, index);
                result.KeyIdentifier = username.Substring(index + 1);
            }
            else
            {
                result.UserName = username;
            }
            return result;
        }
    }
}
