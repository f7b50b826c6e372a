/*
 * Maps JSON type names to types and back for the chat serializer. Reading resolves a name only
 * against a fixed set of interface types and throws for anything outside it. Writing emits the
 * full type name with no assembly name.
 */
using Applications.Chat.Configuration;
using Common;
using Newtonsoft.Json;
using System;
using System.Runtime.Serialization;

namespace Applications.Chat.Serialization
{
    using Diagnostics;
    using static ClassTrace;

    internal class ChatSerializationBinder : SerializationBinder, Newtonsoft.Json.Serialization.ISerializationBinder
    {
        protected ITypeSet InterfaceTypeSet => _typeset.Value;
        /// <summary>
        /// The type set is created once and shared by every binder instance.
        /// </summary>
        static private readonly Lazy<ITypeSet> _typeset = new Lazy<ITypeSet>(() => new CHAT_InterfaceTypeSet());

        public override Type BindToType(string assemblyName, string typeName)
        {
            var result = default(Type);

            if (PartialTypeResolver.TryResolve(typeName, InterfaceTypeSet.GetTypes(), out result))
            {
                return result;
            }
            else
            {
                throw new NotSupportedException($"E4066-08: type [{typeName}] was not resolved.");
            }
        }

        public override void BindToName(Type type, out string aname, out string typekey)
        {
            aname = null;
            typekey = type.FullName;
        }
    }
}
