using System.Reflection;

namespace Serialization.BER
{
    /// <summary>
    /// Name and content format of a tag, taken from its field in a tag list (UniversalTags) and
    /// that field's TagDescriptorAttribute.
    /// </summary>
    public class TagDescriptor
    {
        public Tag Tag { get; }

        public string Name { get; }

        public TagDataFormat EncodeAs { get; }

        public FieldInfo Field { get; }

        public TagDescriptor(Tag tag, TagDescriptorAttribute attribute, FieldInfo field)
        {
            Tag = tag;
            Field = field;
            Name = attribute?.Name ?? field?.Name ?? tag.ToString();
            EncodeAs = attribute != null ? attribute.EncodeAs : TagDataFormat.undefined;
        }

        public override string ToString()
        {
            return Name + " " + Tag;
        }
    }
}
