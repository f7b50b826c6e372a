/*
 * Handles the server side of the WebSocket opening handshake on an HTTP context. ConnectExtract
 * reads the upgrade headers into a WebSocketConnect and checks the required ones, storing any
 * failure in the result instead of throwing. ConnectConfirm then writes the 101 response with an
 * accept value derived from the client key. ConnectConfirm itself does no validation and echoes
 * ProtocolSelected only if that field was set before the call, so the caller checks IsValid and
 * chooses a protocol between the two calls.
 */
using System;
using System.Web;
using Common;
using System.Linq;
using Communication.Exceptions;

namespace Communication.Server.HTTP.WebSockets
{
    using Client.WebSocket;

    /// <summary>
    ///  Specifies the result of an opening handshake.
    /// </summary>
    public class WebSocketConnect
    {
        /// <summary>
        /// This is set only after every check has passed; otherwise Error holds the exception that
        /// stopped extraction.
        /// </summary>
        public bool IsValid;

        public string[] Connection;

        public string Upgrade;

        public string Version;

        public string[] ProtocolsRequested;

        public string ProtocolSelected;

        public string Key;

        public Exception Error;
    }

    public class WebSocketFrameInfo
    {
        public bool IsFrameAvailable;
        public WebSocketCode Code;
        public long PayloadLength;
    }
    
    public static class WebSocketHandlerHelper
    {
        const String StaticUUID = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";

        /// <summary>
        /// Throws WebSocketServerException so that a failed check lands in the catch block of
        /// ConnectExtract. A null message falls back to a generic one.
        /// </summary>
        static void Check(bool condition, String message)
        {
            if (!condition)
            {
                throw new WebSocketServerException(message ?? "E4488-12: WS connection check failed.");
            }
        }

        /// <summary>
        ///  Extracts the websocket opening 
        /// </summary>
        public static WebSocketConnect ConnectExtract(this HttpContextBase context)
        {
            var connect = new WebSocketConnect();

            var request = context.Request;

            try
            {
                // Connection values are split on commas and lower-cased but not trimmed, so
                // "keep-alive, Upgrade" yields "keep-alive" and " upgrade".
                connect.Connection = (request.Headers["Connection"] ?? "")
                    .Split(',').Select(e => e.ToLower()).ToArray();
                connect.Upgrade = request.Headers["Upgrade"]?.ToLower(); 
                connect.Version = request.Headers["Sec-WebSocket-Version"]; 
                var requestprotocol = request.Headers["Sec-WebSocket-Protocol"];
                // Protocols are trimmed and empty entries are dropped, so "chat, , superchat"
                // yields two entries. A missing header gives an empty array, never null.
                if (null != requestprotocol) connect.ProtocolsRequested = requestprotocol
                        .Split(',')
                        .Select(s => s.Trim())
                        .Where(s=>!String.IsNullOrEmpty(s))
                        .ToArray();
                else connect.ProtocolsRequested = new string[] { };
                connect.Key = request.Headers["Sec-WebSocket-Key"] ;

                // Only the Upgrade value, compared in lower case, and the presence of the key are
                // checked. Connection and Version are recorded but not tested.
                Check("websocket" == connect.Upgrade, "E4488-13: WS expected upgrade.");
                Check(null != connect.Key, "E4483-16: WS header 'Sec-WebSocket-Key' missing.");
                connect.IsValid = true;
            }
            catch(Exception x)
            {
                // The failure is logged as a warning, and the partly filled object is still
                // returned with the headers read before the failure.
                Log.CreateWarning().WithHeader($"W4483-15: WS request not accepted: {x.Message}")
                    .WithExceptionData(x).Submit();
                connect.Error = x;
            }

            return connect;
        }

        /// <summary>
        ///  Confirms a websocket opening handshake.
        /// </summary>
        /// <param name="context">the HTTP context</param>
        /// <param name="connect">the extracted opening handshake</param>
        /// <remarks>
        ///  Note: This method <b>may not</b> read from the request nor write to the response stream, 
        ///  because at this point no frame handling is in action.
        /// </remarks>
        public static void ConnectConfirm(this HttpContextBase context, WebSocketConnect connect)
        {
            // confirm (compute accept code)

            byte[] code;
            {
                var response = context.Response;
                // The accept value is the Base64 form of the client key followed by the fixed UUID
                // text, hashed with ToSHA1. The key is used exactly as sent, without trimming.
                code = (connect.Key + StaticUUID).ToUTF8();
                code = code.ToSHA1();

                response.Status = "101 Switching Protocols";
                response.AddHeader("Connection", "Upgrade");
                response.AddHeader("Sec-WebSocket-Accept", Convert.ToBase64String(code));
                response.AddHeader("Upgrade", "websocket");
                // A null ProtocolSelected leaves the protocol header out of the response.
                if (null != connect.ProtocolSelected) response.AddHeader("Sec-WebSocket-Protocol", connect.ProtocolSelected);
            }
        }
    }
}
