/*
 * Rebinds locators to other repositories and collects locators from a change set. WithRepository
 * and WithRepositories return new locators that reuse the given locator's segment map, content key
 * and length, changing only the repositories. ExpandLocators decodes "~" sources found in stream
 * content and expands each through LocatorEnumerator.
 */
using System.Collections.Generic;
using System.Linq;
using DORLERIA.Changes;
using DORLERIA.Extensions;
using DORLERIA.Repositories;
using DORLERIA.Streams.Data;

namespace DORLERIA.Streams
{
    public static class StreamLocatorExtensions
    {
        // prefer this alternative if only one repository is used
        public static IStreamLocator WithRepository(this IStreamLocator given, IRepositoryLocator repository)
        {
            return StreamLocator4252.CreateLocator(repository, given.Segments, given.ContentKey, given.ContentLength);
        }
        public static IStreamLocator WithRepositories(this IStreamLocator given, IEnumerable<IRepositoryLocator> repositories)
        {
            return StreamLocator4252.CreateLocator(given.Segments, repositories, given.ContentKey, given.ContentLength);
        }

        public static IEnumerable<RepositoryStreamInfo> ExpandLocators(this ChangeSet cset)
        {
            var locators = new List<IStreamLocator>();

            // The callback always returns true, so it is used to visit entries rather than to drop
            // any. Sources without "~" decode to null and are skipped.
            cset.Filter(f =>
            {
                if (f.Change.Content is IStreamContent stream && LocatorFormatter.FromSourceString(stream.Source) is IStreamLocator locator)
                {
                    locators.Add(locator);
                }
                return true;
            }, false);

            // Collection happens immediately, but SelectMany defers the expansion until the result
            // is enumerated.
            return locators.SelectMany(l => LocatorEnumerator.ExpandLocator(l));
        }
    }
}
