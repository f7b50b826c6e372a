/*
 * Compression applied to stream data: None, the default, or GZIP.
 */
namespace DORLERIA.Streams.Data
{
    public enum CompressionMethod
    {
        None,
        GZIP
    }
}
