/*
 * Default port 19791, and a loopback endpoint on that port that is built fresh on each access.
 */
using System.Net;

namespace BRIVOTEC.Network
{
    public static class NetworkDefaults
    {
        public static int DefaultPortNumber => 19791;
        public static IPEndPoint DefaultHostEndPoint => new IPEndPoint(IPAddress.Parse("127.0.0.1"), DefaultPortNumber);
    }
}
