/*
 * One access entry that pairs a user name with a permission. The constructor throws on a null name
 * or one UserNameValidator rejects, so every instance holds a name that passed validation.
 */
using Common;
using DORLERIA.Validation;
using System;

namespace DORLERIA.Publications
{
    public class PublicationACEntry
    {
        public PublicationPermission Permission { get; }

        // user principal name (UPN).
        public string UPN { get; }

        public PublicationACEntry(string upn, PublicationPermission permission)
        {
            UPN = ValidateUserName(upn);
            Permission = permission;
        }

        private static string ValidateUserName(string upn)
        {
            if (upn is null)
            {
                throw new ArgumentNullException(nameof(upn));
            }
            if (!UserNameValidator.IsValidUserName(upn))
            {
                // The rejected name is quoted in the message.
                throw new ArgumentException("E4511-16: username " +
                    upn.Quote() + " malformed.");
            }

            return upn;
        }
    }
}
