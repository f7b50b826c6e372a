/*
 * Reads and writes the viewer's JSON with Newtonsoft.Json, using one settings object for every
 * call. TypeNameHandling.Objects writes a type name into each object and uses it when reading to
 * choose the type. The shared binder handles those names: outgoing types are named by their full
 * name without an assembly, and incoming names are resolved only against the viewer's interface
 * type set. The stream methods build a new JsonSerializer from the same settings, while the string
 * methods use JsonConvert.
 */
using System;
using System.Text;

using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

using System.IO;

using Common;

namespace CUBE4744.Monitoring.Serialization
{
    class ContingentViewerSerialization
    {
        #region Life Cycle

        public JsonSerializerSettings Settings { get; private set; }

        public ContingentViewerSerialization()
        {
            Settings = new JsonSerializerSettings();
            // Reading Binder here creates the static BindHelper on first use, so all instances
            // share one binder.
            Settings.SerializationBinder = Binder;
            Settings.Formatting = Formatting.Indented;
            Settings.TypeNameHandling = TypeNameHandling.Objects;
            // Null members are left out of the output, so clients see absent properties rather
            // than null values.
            Settings.NullValueHandling = NullValueHandling.Ignore;
        }

        #endregion

        #region Public Members

        public object Deserialize(string argument)
        {
            return JsonConvert.DeserializeObject(argument, Settings);
        }

        public string Serialize(object argument)
        {
            return JsonConvert.SerializeObject(argument, Settings);
        }

        /// <summary>
        /// Writes UTF-8 without a byte-order mark through a 16 KB buffer. With leaveopen false,
        /// disposing the writer also closes s, and the explicit flush pushes the buffered JSON into
        /// s before that happens.
        /// </summary>
        public void Serialize(object value, Stream s, bool leaveopen = false)
        {
            UTF8Encoding enc = new UTF8Encoding(false);

            using (StreamWriter sw = new StreamWriter(s, enc, 16384, leaveopen))
            using(JsonTextWriter jw = new JsonTextWriter(sw))
            {
                JsonSerializer  serializer = CreateSerializer();

                serializer.Serialize(jw, value);

                jw.Flush();
            }
        }

        /// <summary>
        /// Disposing the reader also closes s. The returned object's type is whatever its type name
        /// binds to, so callers must check it, as ParsePOST does.
        /// </summary>
        public object Deserialize(Stream s)
        {
            using (StreamReader sr = new StreamReader(s))
            using (JsonTextReader jr = new JsonTextReader(sr))
            {
                JsonSerializer serializer = CreateSerializer();

                return serializer.Deserialize(jr);
            }
        }

        #endregion

        #region Local Methods

        JsonSerializer CreateSerializer()
        {
            return JsonSerializer.Create(Settings);
        }
        #endregion

        #region Binder Handling

        protected ISerializationBinder Binder => _binder.Value;


        class BindHelper : System.Runtime.Serialization.SerializationBinder, ISerializationBinder
        {
            /// <summary>
            /// Resolves the incoming type name against the interface type set only and ignores
            /// assemblyName. A name that cannot be resolved throws, which aborts deserialisation.
            /// </summary>
            public override Type BindToType(string assemblyName, string typeName)
            {
                Type     rt;

                if (PartialTypeResolver.TryResolve(typeName, InterfaceTypeSet.GetTypes(), out rt))
                {
                    return rt;
                }
                else
                {
                    throw new System.NotSupportedException($"E4777-08: CUBE viewer type [{typeName}] was not resolved.");
                }
            }

            /// <summary>
            /// Leaving the assembly name null keeps assembly details out of the JSON; the full type
            /// name is what BindToType later resolves.
            /// </summary>
            public override void BindToName(Type type, out string aname, out string typekey)
            {
                aname = null;
                typekey = type.FullName;
            }
        }

        /// <summary>
        /// Static and shared by every instance; it defines which types an incoming payload may
        /// name.
        /// </summary>
        public static ITypeSet InterfaceTypeSet = new Configuration.ContingentViewerInterfaceTypeSet();

        /// <summary>
        /// Lazy builds the binder once, on first use, and its default mode is thread-safe.
        /// </summary>
        static readonly Lazy<ISerializationBinder> _binder = new Lazy<ISerializationBinder>(() => new BindHelper());

        #endregion
    }
}
