/*
 * Holds a location, an access token and a service name, and reads and writes byte-array records by
 * string key asynchronously; it is disposable.
 */
using System;
using System.Threading.Tasks;

namespace Applications.Chat.Services
{
    public interface ICredentialStoreClient : IDisposable
    {
        string AccessToken { get; set; }
        Uri Location { get; set; }
        string URI { get; }
        string ServiceName { get; set; }
        Task<byte[]> ReadRecord(string key);
        Task WriteRecord(string key, byte[] data);
    }
}
