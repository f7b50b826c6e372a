/*
 * Turns publication results into a PublicationStatusCollection. The DORLERIA
 * PublicationResultExpander groups the results into buckets, and each bucket becomes one
 * PublicationStatus with repository, time and shortened keys.
 */
namespace Applications.Chat.Converters;

using System.Collections.Generic;
using System.Linq;

using Common;

using DORLERIA.Changes;

using DORLERIA.Publications;
using DORLERIA.Publications.Data;

using QUASADEX.Commands.Database;

using Applications.Chat.Data;
using Applications.Chat.Manifest;

class PublicationResultConverter
{

    public static PublicationStatusCollection Convert(IEnumerable<DORLERIA.Publications.Data.PublicationResult> arguments)
    {
        var result = new PublicationStatusCollection
        {

            Publications = (from uri in  DORLERIA.Publications.PublicationResultExpander.GetBuckets(arguments) 
                           select ConvertBucket(uri)).ToList<PublicationStatus>()
        };

        
        
        return result;
    }

    /// <summary>
    /// Repository URI, time and anchor key come from the bucket's binding, and the content key
    /// comes from its publication. PublicationStatus fields not set here keep their defaults.
    /// </summary>
    static PublicationStatus ConvertBucket(PublicationResultBucket bucket)
    {
        var result = new PublicationStatus
        {
            RepositoryURI = bucket.Binding.RepositoryURI,
            PublicationTimeRT = bucket.Binding.PublicationTime.ToString("O"),



            ContentKey20 = DigestFormatter.To20String(bucket.Publication.ContentKey),
            AnchorKey20 = DigestFormatter.To20String(bucket.Binding.AnchorKey),
        };

        return result;
    }
}
