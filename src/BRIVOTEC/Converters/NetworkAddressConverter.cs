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

            // Expects "address:port" text. Without a colon, sx[1] throws IndexOutOfRangeException.
            string[] sx = svalue.Split(':');
            var ip = IPAddress.Parse(sx[0]);
            var prt = Int32.Parse(sx[1]);
            retval = new IPEndPoint(ip, prt);
            return retval;
        }
    }
}
