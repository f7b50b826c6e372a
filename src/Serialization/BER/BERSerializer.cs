using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;

using Common;
using Common.Implementation;

namespace Serialization.BER
{
    /// <summary>
    /// Attribute-driven BER serializer. A type is known when it carries a class-level
    /// BERSerializationAttribute and is given to the constructor: its objects encode as a
    /// constructed [CONTEXT id] element holding one element per member marked
    /// BERSerialization(n), tagged [CONTEXT n] constructed (see BERElementDescriptor). Null
    /// members are left out. Outside known types, strings, byte arrays, integers, booleans and
    /// times encode as their universal types, and null as NULL.
    /// </summary>
    public class BERSerializer : IBERSerializerContext
    {
        private readonly Dictionary<Type, TypeEntry> _types = new Dictionary<Type, TypeEntry>();
        private readonly Dictionary<Tag, TypeEntry> _tags = new Dictionary<Tag, TypeEntry>();

        private sealed class TypeEntry
        {
            public Type Type;
            public Tag Tag;
            public List<BERElementDescriptor> Elements;
        }

        public BERSerializer(IEnumerable<Type> types)
        {
            foreach (var type in types ?? Enumerable.Empty<Type>())
            {
                Register(type);
            }
        }

        /// <summary>
        /// Adds a type; types without a class-level BERSerializationAttribute, and abstract
        /// types, only lend their members to derived types and are not registered.
        /// </summary>
        protected void Register(Type type)
        {
            var attribute = type.GetCustomAttribute<BERSerializationAttribute>(false);
            if (attribute == null || type.IsAbstract || _types.ContainsKey(type))
            {
                return;
            }

            var entry = new TypeEntry
            {
                Type = type,
                Tag = new X690Tag(attribute.IsContext ? TagClass.CONTEXT : TagClass.APPLICATION, true, attribute.Number),
                Elements = GetElements(type),
            };

            if (_tags.TryGetValue(entry.Tag, out var other))
            {
                throw new ArgumentException($"E2043-20: types [{other.Type.FullName}] and [{type.FullName}] share the BER tag {entry.Tag}.");
            }

            _types.Add(type, entry);
            _tags.Add(entry.Tag, entry);
        }

        private static List<BERElementDescriptor> GetElements(Type type)
        {
            var result = new List<BERElementDescriptor>();
            var flags = BindingFlags.Public | BindingFlags.Instance;
            var members = type.GetFields(flags).Select(f => (FieldOrPropertyMember)new FieldMember(f))
                .Concat(type.GetProperties(flags).Where(p => p.GetIndexParameters().Length == 0).Select(p => (FieldOrPropertyMember)new PropertyMember(p)));

            foreach (var member in members)
            {
                var attribute = member.Info.GetCustomAttribute<BERSerializationAttribute>(true);
                if (attribute == null)
                {
                    continue;
                }

                var descriptor = CreateDescriptor(member.Type);
                descriptor.Member = member;
                descriptor.Tag = new X690Tag(TagClass.CONTEXT, true, attribute.Number);

                if (result.Any(d => d.Tag == descriptor.Tag))
                {
                    throw new ArgumentException($"E2043-21: type [{type.FullName}] has two members with BER tag {attribute.Number}.");
                }
                result.Add(descriptor);
            }

            // members are written in the order of their tag numbers
            return result.OrderBy(d => d.Tag.Number).ToList();
        }

        private static BERElementDescriptor CreateDescriptor(Type type)
        {
            if (type == typeof(string))
            {
                return new BERStringElementDescriptor();
            }
            if (type == typeof(byte[]))
            {
                return new BERBinaryElementDescriptor();
            }
            if (type == typeof(long))
            {
                return new BERLongElementDescriptor();
            }
            if (type == typeof(DateTime))
            {
                return new BERDateTimeElementDescriptor();
            }
            if (type.IsEnum)
            {
                return new BEREnumElementDescriptor();
            }
            if (type.IsArray || typeof(IList).IsAssignableFrom(type))
            {
                return new BERCollectionElementDescriptor();
            }
            return new BERObjectElementDescriptor();
        }

        /// <summary>
        /// True when objects of this type can be serialized as a known type.
        /// </summary>
        public bool IsKnownType(Type type)
        {
            return _types.ContainsKey(type);
        }

        public byte[] Serialize(object m)
        {
            return SerializeToNode(m).GetOuterBytes();
        }

        public object Deserialize(byte[] data)
        {
            return DeserializeFromNode(BERNode.Parse(data));
        }

        public T Deserialize<T>(byte[] data)
        {
            var result = Deserialize(data);
            if (result != null && !(result is T))
            {
                throw new BERException($"E2043-22: expected [{typeof(T).Name}], the BER data holds [{result.GetType().Name}].");
            }
            return (T)result;
        }

        public virtual BERNode SerializeToNode(object m)
        {
            switch (m)
            {
                case null:
                    return new BERNode(UniversalTags.NULL, new byte[0]);
                case string s:
                    return BERNode.CreateUTF8String(s);
                case byte[] b:
                    return BERNode.CreateOctetString(b);
                case bool f:
                    return BERNode.CreateBoolean(f);
                case long l:
                    return BERNode.CreateSignedInteger(l);
                case int i:
                    return BERNode.CreateSignedInteger(i);
                case DateTime t:
                    return BERNode.CreateGeneralizedTime(t);
            }

            if (!_types.TryGetValue(m.GetType(), out var entry))
            {
                throw new NotSupportedException($"E2043-23: type [{m.GetType().FullName}] is not known to the BER serializer.");
            }

            var node = new BERNode(entry.Tag);
            foreach (var element in entry.Elements)
            {
                element.AppendTo(this, node, m);
            }
            return node;
        }

        public virtual object DeserializeFromNode(BERNode node)
        {
            if (node.Tag.Class == TagClass.UNIVERSAL)
            {
                if (node.Tag == UniversalTags.NULL)
                {
                    return null;
                }
                if (node.Tag == UniversalTags.UTF8String)
                {
                    return node.GetUTF8String();
                }
                if (node.Tag == UniversalTags.OCTET_STRING)
                {
                    return node.Value;
                }
                if (node.Tag == UniversalTags.BOOLEAN)
                {
                    return node.GetBooleanValue();
                }
                if (node.Tag == UniversalTags.INTEGER)
                {
                    return node.GetInt64();
                }
                if (node.Tag == UniversalTags.GeneralizedTime || node.Tag == UniversalTags.UTCTime)
                {
                    return node.GetGeneralizedTime();
                }
            }

            if (!_tags.TryGetValue(node.Tag, out var entry))
            {
                throw new BERException($"E2043-24: BER tag {node.Tag} names no type known to the serializer.");
            }

            var result = Activator.CreateInstance(entry.Type, true);
            foreach (var child in node.Nodes)
            {
                var element = entry.Elements.FirstOrDefault(e => e.Tag == child.Tag);
                if (element == null)
                {
                    throw new BERException($"E2043-25: type [{entry.Type.Name}] has no member with BER tag {child.Tag}.");
                }
                element.Member.SetValue(result, element.ParseFrom(this, child));
            }
            return result;
        }
    }
}
