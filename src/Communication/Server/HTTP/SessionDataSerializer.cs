/*
 * Turns four kinds of session object into indented JSON bytes in UTF-8 paired with a content type,
 * and turns them back. Subclasses map each purpose key to a content type through GetContentType.
 * TrySerialize chooses the type by the object's class. Deserialize compares the incoming type
 * against the same four values in order to choose the target class, so if two purposes share a
 * type, the first matching branch wins on the way back.
 */
using System;
using Newtonsoft.Json;

namespace Communication.Server.HTTP
{
    using Common;
    using Communication.Interfaces;
    /// <summary>
    ///  A base abstract implementation for <see cref="ISessionDataSerializer"/> objects.
    /// </summary>
    public abstract class SessionDataSerializer : ISessionDataSerializer
    {
        public abstract string GetContentType(object purpose);

        /// <summary>
        /// These are computed properties, not cached fields, so each access calls GetContentType
        /// again.
        /// </summary>
        private string _sessioncontenttype => GetContentType("session");

        private string _servercontenttype => GetContentType("server");

        private string _sessionauthenticationdata => GetContentType("authentication-data");

        private string _sharedsession => GetContentType("shared-session");

        public bool TrySerialize(object sessionobject, out string contenttype, out byte[] content)
        {
            bool success = true;

            // The type tests run in a fixed order. An object of any other type makes the method
            // return false with both outputs set to null.
            if (sessionobject is SessionManifest sm)
            // serverside: session manifest.
            {
                contenttype = _sessioncontenttype;
                content = SerializeJSON(sm);
            }
            else if (sessionobject is ServerManifest srv)
            // serverside: supporting server manifest.
            {
                contenttype = _servercontenttype;
                content = SerializeJSON(srv);
            }
            else if (sessionobject is SessionAuthenticationData sad)
            // serverside: authentication data.
            {
                var origin = sad.Origin;
                try
                {
                    // Origin is cleared so that it is left out of the JSON, and the finally block
                    // restores it even if serialization throws, so the caller's object keeps its
                    // Origin.
                    sad.Origin = null;
                    contenttype = _sessionauthenticationdata;
                    content = SerializeJSON(sad);
                }
                finally
                {
                    sad.Origin = origin;
                }
            }
            else if (sessionobject is SharedSessionDescriptor ssd)
            // serverside: shared session descriptor.
            {
                contenttype = _sharedsession;
                content = SerializeJSON(ssd);
            }
            else
            {
                contenttype = null;
                content = null;
                success = false;
            }

            return success;
        }

        public void Serialize(object sessionobject, out string contenttype, out byte[] content)
        {
            // This is the throwing form of TrySerialize: an unsupported object raises
            // ArgumentException instead of returning false.
            if (!TrySerialize(sessionobject, out contenttype, out content))
            {
                throw new ArgumentException("E2200-03: session data serialization object [" + sessionobject + "] not possible.");
            }
        }

        public byte[] Serialize(object sessionobject)
        /// <remarks>
        ///  Implemented according to <see cref="ISessionDataSerializer"/>.
        /// </remarks>
        {
            // The content type is discarded here, so a caller of this overload needs another way
            // to know which type to pass to Deserialize later.
            Serialize(sessionobject, out var _, out var blob);
            return blob;
        }

        public object Deserialize(string contenttype, byte[] content)
        {
            object result;
            if (contenttype == _sessioncontenttype)
            {
                string jsondata = System.Text.Encoding.UTF8.GetString(content);
                // For the JSON text "null", DeserializeObject returns null, which fails the type
                // test and raises the parsing error.
                if (JsonConvert.DeserializeObject(jsondata, typeof(SessionManifest)) is SessionManifest manifest)
                {
                    result = manifest;
                }
                else
                {
                    throw new ArgumentException("E2163-24: session manifest parsing error.");
                }
            }
            else if (contenttype == _servercontenttype)
            {
                result = DeserializeJSON<ServerManifest>(content);
            }
            else if (contenttype == _sessionauthenticationdata)
            {
                result = DeserializeJSON<SessionAuthenticationData>(content);
            }
            else if (contenttype == _sharedsession)
            {
                result = DeserializeJSON<SharedSessionDescriptor>(content);
            }
            else
            {
                // This branch is reached when the content type matches none of the four purpose
                // values.
                throw new NotSupportedException("E2163-23: session content type " + (contenttype.Quote() ?? "unspecified") 
                    + " is not supported.");
            }

            return result;
        }

        // supporting functions for implementation

        byte[] SerializeJSON<T>(T argument)
        {
            // Indented formatting only adds whitespace to the stored bytes and does not change
            // what is read back.
            var jsondata = JsonConvert.SerializeObject(argument, Newtonsoft.Json.Formatting.Indented);
            using (var buffer = new System.IO.MemoryStream())
            {
                buffer.Write(System.Text.Encoding.UTF8.GetBytes(jsondata));
                return buffer.ToArray();
            }
        }

        T DeserializeJSON<T>(byte[] content)
        {
            var jsondata = System.Text.Encoding.UTF8.GetString(content);
            // This path serves the server, authentication and shared-session types, and a null or
            // mistyped result gets the generic parsing error.
            if (JsonConvert.DeserializeObject(jsondata, typeof(T)) is T t)
            {
                return t;
            }
            else
            {
                throw new ArgumentException("session manifest parsing error.");
            }
        }
    }
}
