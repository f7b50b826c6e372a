namespace DORLERIA.Streams
{
    /// <summary>A stream repository that tells the length of a stored stream without opening it.</summary>
    public interface IStreamRepositoryStreamInfo
    {
        /// <summary>The length of the stream stored under the digest.</summary>
        long GetStreamLength(byte[] digest);
    }
}
