using System;

using DORLERIA.Security.Data;

namespace DORLERIA.Validation
{
    /// <summary>
    /// The parts of a user name as <see cref="UserNameValidator.ParseUserName"/> found them:
    /// the base (common) name, its kind and the optional key identifier after the '/'.
    /// </summary>
    public class UserNameInfo
    {
        /// <summary>
        /// The name before the first '/'.
        /// </summary>
        public string BaseName;

        /// <summary>
        /// The kind of name the base name is (email, host name or identifier).
        /// </summary>
        public UserBaseNameKind BaseKind;

        /// <summary>
        /// The Base32-decoded key identifier after the '/', or null where the name has none.
        /// </summary>
        public byte[] KeyID;

        /// <summary>
        /// True when the whole name was accepted.
        /// </summary>
        public bool IsValid;

        /// <summary>
        /// Why the name was not accepted (set only when parsing without throwing).
        /// </summary>
        public Exception Error;
    }
}
