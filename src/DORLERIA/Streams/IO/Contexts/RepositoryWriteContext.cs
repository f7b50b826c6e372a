using DORLERIA.Streams.Data;

namespace DORLERIA.Streams.IO.Contexts
{
    /// <summary>
    /// IO context carrying write options such as fragmentation parameters.
    /// </summary>
    public class RepositoryWriteContext : IoContext
    {
        public bool UseSegmentMap { get; set; } = false;

        public FragmentationParameters Fragmentation { get; set; }

        public RepositoryWriteContext(string label=null, bool usesegmentmap=false)
            : base(label)
        {
            this.UseSegmentMap = usesegmentmap;
        }
    }
}
