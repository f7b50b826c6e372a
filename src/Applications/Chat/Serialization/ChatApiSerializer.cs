/*
 * Converts chat API objects to and from indented JSON with Newtonsoft.Json, either as strings or
 * over streams. Every object carries a type name that is resolved through a binder shared by all
 * instances, so polymorphic payloads come back as their concrete types. Null members are left out.
 * The string and stream paths use the same settings.
 */
using Applications.Chat.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Text;

namespace Applications.Chat.Serialization
{
    public class ChatApiSerializer
    {
        public JsonSerializerSettings Settings { get; private set; }

        private static readonly Lazy<ISerializationBinder> _binder = new Lazy<ISerializationBinder>(() => new ChatSerializationBinder());

        protected ISerializationBinder Binder => _binder.Value;

        public ChatApiSerializer()
        {
            Settings = new JsonSerializerSettings();
            Settings.SerializationBinder = this.Binder;
            Settings.Formatting = Formatting.Indented;
            // TypeNameHandling.Objects writes a $type for each object, and on reading the binder
            // decides which names map to which types.
            Settings.TypeNameHandling = TypeNameHandling.Objects;
            Settings.NullValueHandling = NullValueHandling.Ignore;
        }

        public object Deserialize(string argument)
        {
            var result = JsonConvert.DeserializeObject(argument, Settings);

            return result;
        }

        public string Serialize(object argument)
        {
            var result = JsonConvert.SerializeObject(argument, Settings);

            return result;
        }

        public void Serialize(object value, Stream s, bool leaveopen = false)
        {
            // No byte order mark is written, so the stream begins directly with the JSON text.
            var encoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);

            using (var sw = new StreamWriter(s, encoding, bufferSize: 16 * 1024, leaveOpen: leaveopen))
            {   using (var jw = new JsonTextWriter(sw))
                {
                    var serializer = this.CreateSerializer();
                    serializer.Serialize(jw, value);
                    jw.Flush();
                }
            }
        }

        public object Deserialize(Stream s)
        {
            // Disposing the reader also closes the caller's stream, unlike Serialize, where
            // leaveopen controls this.
            using (var sr = new StreamReader(s))
            {   using (var jr = new JsonTextReader(sr))
                {
                    var serializer = this.CreateSerializer();
                    var result = serializer.Deserialize(jr);

                    return result;
                }
            }
        }

        private JsonSerializer CreateSerializer() => JsonSerializer.Create(this.Settings);
    }
}
