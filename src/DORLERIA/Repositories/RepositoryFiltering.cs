/*
 * Builds predicates over RepositoryMonitorStatus by chaining conditions. Each call to
 * BuildRepositoryFilter adds one test, combined with AND, to the previous filter; the chain starts
 * from a filter that accepts everything. "ServicesAll" passes when the session lists any of the
 * requested services. "Writable" passes when the session can write.
 */
using System.Collections.Generic;
using System.Linq;
using Common;

namespace DORLERIA.Repositories
{
    public static class RepositoryFiltering
    {
        public delegate bool RepositoryFilterMethod(DORLERIA.Repositories.Data.RepositoryMonitorStatus argument);
        public static RepositoryFilterMethod BuildRepositoryFilter(string property, string condition, RepositoryFilterMethod previous = null)
        {
            // With no previous filter, the chain starts from accept-all, so the first condition
            // stands alone.
            var current = previous ?? new RepositoryFilterMethod(_ => true);
            switch (property)
            {
                case nameof(DORLERIA.Repositories.Data.RepositoryMonitorStatus.ServicesAll):
                    current = Compose(current, BuildRepositoryServiceFilter(condition));
                    break;
                case nameof(DORLERIA.Repositories.Data.RepositorySessionStatus.Writable):
                    // The Writable filter ignores the condition string. A status with a null
                    // Session fails it.
                    current = Compose(current, new RepositoryFilterMethod(a => a.Session?.CanWrite() ?? false));
                    break;
                default:
                    throw new System.ArgumentException("E4982-18: repository filter " + property.Quote() + " was not supported.");
            }
            return current;
        }
        private static RepositoryFilterMethod Compose(RepositoryFilterMethod left, RepositoryFilterMethod right)
        {
            // Evaluation short-circuits, so the right filter runs only when the left one has
            // passed.
            return new RepositoryFilterMethod(a => left(a) ? right(a) : false);
        }
        /// <summary>
        /// A null Session or a session that lists none of the services yields false. Asking for
        /// "cube/home-5028" falls back to the session's write permission.
        /// </summary>
        private static bool RepositoryServiceSupported(DORLERIA.Repositories.Data.RepositoryMonitorStatus a, HashSet<string> servicestolookfor)
        {
            var b = false;
            if (a.Session is DORLERIA.Repositories.Data.RepositorySessionStatus s)
            {
                if (s.RepositoryServices is { } services)
                    b = services.Any(r => servicestolookfor.Contains(r));
                if (!b)
                {
                    // NOTE: we test if the user can write for the "Home" repository as it is assumed to be true.
                    if (servicestolookfor.Contains("cube/home-5028"))
                    {
                        b = s.CanWrite();
                    }
                }
            }
            return b;
        }
        private static RepositoryFilterMethod BuildRepositoryServiceFilter(string condition)
        {
            // Splitting keeps empty entries. For example, "a, b" splits into "a", "", "b", so the
            // set holds an empty string alongside the two names.
            var services = condition.Split(new[] { ' ', ',', ';' }).Select(s => s.Trim()).ToHashSet();
            var result = new RepositoryFilterMethod(a => RepositoryServiceSupported(a, services));
            return result;
        }
    }
}
