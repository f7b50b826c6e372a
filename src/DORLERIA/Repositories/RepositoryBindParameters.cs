/*
 * Holds a repository location string and the security context used for binding.
 */
using Security.Context;

namespace DORLERIA.Repositories
{
    public class RepositoryBindParameters
    {
        public string Location;
        public ISecurityContext Security;
    }
}
