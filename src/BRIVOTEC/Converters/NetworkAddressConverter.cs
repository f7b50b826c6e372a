using System;
using System.Net;

namespace BRIVOTEC.Converters
{
    /// <summary>
    /// Static class methods to support network address descriptors.
    /// </summary>
    public static class NetworkAddressConverter
    {
        public static IPEndPoint ParseIPEndPoint(string svalue)
        {
            IPEndPoint retval;

            // Expects "address:port" text; the port follows the last colon. Without a colon, sx[1] throws IndexOutOfRangeException.
            int sep = svalue.LastIndexOf(':');
            string[] sx = sep < 0 ? new[] { svalue } : new[] { svalue.Substring(0, sep), svalue.Substring(sep + 1) };
            var ip = IPAddress.Parse(sx[0].Trim('[', ']'));
            var prt = Int32.Parse(sx[1]);
            retval = new IPEndPoint(ip, prt);
            return retval;
        }
    }
}
