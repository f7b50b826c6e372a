/*
 * Identifies a signer by user name and an optional key identifier.
 */
namespace Security.P4536.Data
{
    public class GroupSignerReference
    {        
        public string UserName;
        public string KeyIdentifier;
    }
}
