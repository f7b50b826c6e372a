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

        /// <summary>
        /// The name a repository is shown by until its manifest gives one: its host name, or its location
        /// when it has no host (the local cache).
        /// </summary>
        public static string GetDisplayName(this IRepositoryLocator locator)
        {
            return string.IsNullOrEmpty(locator?.HostName) ? locator?.Location : locator.HostName;
        }

        /// <summary>Gets a service of the repository for anonymous access.</summary>
        public static void GetRepositoryService<T>(this IRepositoryLocator locator, out T result) where T : class
        {
            locator.GetRepositoryService(out result, (IRepositoryAccessContext)null);
        }

        /// <summary>Gets a service of the repository; null when the repository does not offer it.</summary>
        public static T GetRepositoryService<T>(this IRepositoryLocator locator, ISecurityContext security) where T : class
        {
            locator.GetRepositoryService(out T result, security);
            return result;
        }
    }
}
