/*
 * Carries a repository location and security context into driver constructors.
 */
using Security.Context;

namespace DORLERIA.Repositories
{
    public class RepositoryDriverParameters
    {
        public string Location;
        public ISecurityContext Security;
    }
}
