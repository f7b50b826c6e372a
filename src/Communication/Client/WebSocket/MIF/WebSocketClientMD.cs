using System.Web;

using Communication.Diagnostics;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Communication.Client.WebSocket.MIF {
    /// <summary>Describes a client web-socket of the pool for monitoring.</summary>
    public class WebSocketClientMD
        {
            public string Location;
            public string Disposition;
        }
}
