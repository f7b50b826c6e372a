using System.Collections.Generic;
using Common.Segmentation;

namespace DORLERIA.Streams
{
    /// <summary>Locates the content of one stream: its key, length, segments and the repositories that hold it.</summary>
    public interface IStreamLocator
    {
        /// <summary>Digest of the content.</summary>
        byte[] ContentKey { get; }
        /// <summary>Length of the content in bytes.</summary>
        long ContentLength { get; }
        /// <summary>The serialised form of the locator.</summary>
        byte[] EncodedData { get; }
        /// <summary>True when the content and all segments are stored persistently.</summary>
        bool IsPersistent { get; }
        /// <summary>The first repository that holds the content.</summary>
        IRepositoryLocator Repository { get; }
        /// <summary>All repositories that hold the content.</summary>
        IEnumerable<IRepositoryLocator> Repositories { get; }
        /// <summary>The segments that make up the content.</summary>
        StreamSegmentMap Segments { get; }
        /// <summary>Description for debugging.</summary>
        string ToDebugString();
        /// <summary>Read instructions that cover the given range of the content.</summary>
        IEnumerable<ReadInstruction<StreamSegment>> Read(long offset, long length);
    }
}
