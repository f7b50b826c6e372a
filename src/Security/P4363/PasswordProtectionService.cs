using Common;
using Common.Serialization;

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
