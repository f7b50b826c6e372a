/*
 * The outcome of an install request: the stream key, the container location, and whether the entry
 * reached Closed through a finished install.
 */
namespace DORLERIA.Streams.Data
{
    public class CacheInstallResult
    {
        public byte[] StreamKey;
        public bool WasInstalled;
        public string ContainerURI;
    }
}
