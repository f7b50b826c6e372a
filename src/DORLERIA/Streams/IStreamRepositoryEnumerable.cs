using System.Collections.Generic;

namespace DORLERIA.Streams
{
    /// <summary>A stream repository that lists and discards the streams it holds.</summary>
    public interface IStreamRepositoryEnumerable
    {
        /// <summary>The digests of all stored streams.</summary>
        IEnumerable<byte[]> GetStreamDigests();
        /// <summary>Discards all stored streams.</summary>
        void Purge();
    }
}
