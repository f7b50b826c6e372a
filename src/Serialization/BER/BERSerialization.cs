/*
 * TagSet builds a map from Tag values to descriptors by reflecting over the fields of one or more
 * types. A field whose declared type is Tag, or derives from it, contributes its static value. Its
 * TagDescriptorAttribute supplies the name and encoding hint, or, when absent, a default
 * descriptor named after the field is used. Universal is filled once from UniversalTags in the
 * static constructor. GetDescriptor returns null for tags that were never registered.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Serialization.BER
{
    public class TagDescriptorAttribute : Attribute
    {
        public string Name;
        public TagDataFormat EncodeAs;
    }

    public class TagSet
    {
        public static TagSet Universal { get; private set; }

        static TagSet()
        {
            Universal = new TagSet();
            Universal.Populate(typeof(UniversalTags));
        }

        public TagSet()
        {
        }

        public TagSet(params Type[] types)
        {
            foreach (var t in types) Populate(t);
        }

        public void Populate(Type type)
        {
            var fields = type.GetRuntimeFields();
            foreach (var field in fields)
            {
                var t = field.FieldType;
                Tag tag = null;
                // Walks the field type's base chain, so fields declared as X690Tag or another Tag
                // subclass are found too. Reaching object means the field is not a Tag.
                while (null != t)
                {
                    if (t == typeof(Tag))
                    {
                        // GetValue(null) reads the field as static, so populated types are
                        // expected to hold static Tag fields.
                        tag = field.GetValue(null) as Tag;
                        break;
                    }
                    else if (t == typeof(object))
                    {
                        break;
                    }
                    t = t.GetTypeInfo().BaseType;
                }
                if (null != (GenericTag)tag)
                {
                    var tagDescriptor = field.GetCustomAttribute(typeof(TagDescriptorAttribute))
                        as TagDescriptorAttribute;
                    if (tagDescriptor == null)
                    {
                        tagDescriptor = new TagDescriptorAttribute() { Name = field.Name };
                    }
                    // A tag that is registered again, for example by a later type passed to the
                    // constructor, replaces the earlier descriptor.
                    _map[tag] = new TagDescriptor(tag, tagDescriptor, field);
                }
            }
        }

        public TagDescriptor GetDescriptor(Tag tag)
        {
            TagDescriptor result;
            _map.TryGetValue(tag, out result);
            return result;
        }

        Dictionary<Tag, TagDescriptor> _map = new Dictionary<Tag, TagDescriptor>();
    }
}
