/*
 * Holds the options for writes done under an I/O context: whether a segment map is used, the
 * fragmentation parameters, and whether deferred locator data is written as content. Only the
 * label is passed to the base class.
 */
using DORLERIA.Streams.Data;

namespace DORLERIA.Streams.IO.Contexts
{
    public class RepositoryWriteContext : IoContext
    {
        public bool UseSegmentMap { get; set; } = false;

        public FragmentationParameters Fragmentation { get; set; }

        /// <summary>True while the data of a deferred locator is written as content.</summary>
        public bool DeferLocatorData { get; set; } = false;

        public RepositoryWriteContext(string label=null, bool usesegmentmap=false, bool deferlocatordata=false)
            : base(label)
        {
            this.UseSegmentMap = usesegmentmap;
            this.DeferLocatorData = deferlocatordata;
        }
    }
}
