using System.IO;

namespace DORLERIA
{
    /// <summary>The content of a file: its digest, size and a way to read it, pinned while in use.</summary>
    public interface IStreamContent
    {
        /// <summary>Size in bytes, where known.</summary>
        long? FileSize { get; }
        /// <summary>Digest of the content as it was first stored.</summary>
        byte[] OriginalDigest { get; }
        /// <summary>Description of where the content comes from.</summary>
        string Source { get; }
        /// <summary>True when the content is part of an aggregate stream.</summary>
        bool IsAggregated { get; }
        /// <summary>True when the content may still change.</summary>
        bool IsDynamic { get; }
        /// <summary>The repository chosen to read the content from, if any.</summary>
        object SelectedRepository { get; }
        /// <summary>Computes (or returns) the digest of the content.</summary>
        byte[] CalculateDigest();
        /// <summary>Opens the content for reading.</summary>
        Stream GetContent();
        /// <summary>Keeps the content available for the requestor.</summary>
        bool Pin(object requestor);
        /// <summary>Releases a pin taken by the requestor.</summary>
        bool UnPin(object requestor);
        /// <summary>Chooses the repository to read the content from.</summary>
        void SetSelectedRepository(object argument);
    }
}
