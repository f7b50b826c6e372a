/*
 * This is the contract for readers that consume body bytes until IsCompleted.
 */
namespace Communication.Server.HTTP.Readers
{
    public abstract class HttpContentReader
    {
        public abstract bool IsCompleted { get; }

        public abstract void ProcessData(byte[] buffer, ref int j, int bytes);
    }
}
