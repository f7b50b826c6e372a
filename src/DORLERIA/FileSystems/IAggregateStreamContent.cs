namespace DORLERIA.FileSystems
{
    /// <summary>Content stored inside an aggregate (container) stream shared with other contents.</summary>
    public interface IAggregateStreamContent
    {
        /// <summary>The content as it was before it was aggregated.</summary>
        IStreamContent OriginalContent { get; }
        /// <summary>The offset of the content in the container stream.</summary>
        long TargetOffset { get; }
    }
}
