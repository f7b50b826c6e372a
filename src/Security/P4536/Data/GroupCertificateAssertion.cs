/*
 * One group certificate assertion: an optional subgroup, a user name and a role.
 */
namespace Security.P4536.Data
{
    public class GroupCertificateAssertion
    {
        public string SubGroup;
        public string UserName;
        public string Role;
    }
}
