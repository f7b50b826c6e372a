/*
 * Flattens publication results into one bucket per binding, so a result with three bindings yields
 * three buckets.
 */
using DORLERIA.Publications.Data;
using System.Collections.Generic;
using System.Linq;

namespace DORLERIA.Publications
{
    public class PublicationResultExpander
    {
        public static IEnumerable<PublicationResultBucket> GetBuckets(IEnumerable<PublicationResult> prlist)
        {
            return prlist.SelectMany(pr => pr.Bindings.Select(b => new PublicationResultBucket(b, pr)));
        }
    }
}
