using DORLERIA.Content;

namespace DORLERIA.Interfaces
{
    /// <summary>Stream content fixed by its digest, size and source string.</summary>
    public interface IStaticStreamContent
    {
        byte[] OriginalDigest { get; }
        long? FileSize { get; }
        string Source { get; }
        bool IsAggregated { get; }
        /// <summary>The file system that opens the content itself, if any.</summary>
        IDynamicContentSource ContentSource { get; }
    }
}
