/*
 * Password-based protection service using ProtectionService unchanged, with PasswordCredential
 * named through IncludeType.
 */
using Common;

using Security.P4363.Abstract;

namespace Security.P4363
{
    [IncludeType(typeof(PasswordCredential))]
    public
    class PasswordProtectionService : 
        ProtectionService
    {
        public
        PasswordProtectionService()
        {
        }
    }
}
