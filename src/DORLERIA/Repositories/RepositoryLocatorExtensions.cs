using Security.Context;

namespace DORLERIA.Repositories
{
    public static class RepositoryLocatorExtensions
    {
        /// <summary>True for the local stream cache, which is located at ".".</summary>
        public static bool IsLocalRepository(this IRepositoryLocator locator)
        {
            return "." == locator?.Location;
        }

        /// <summary>Gets a service of the repository; null when the repository does not offer it.</summary>
        public static T GetRepositoryService<T>(this IRepositoryLocator locator, ISecurityContext security) where T : class
        {
            locator.GetRepositoryService(out T result, security);
            return result;
        }
    }
}
