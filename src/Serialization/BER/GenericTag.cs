namespace Serialization.BER
{
    /// <summary>
    /// Value view of a tag (class, constructed bit, number) that compares independently of the
    /// tag's runtime type and tag mode; a null tag converts to null.
    /// </summary>
    public sealed class GenericTag
    {
        public TagClass Class { get; }

        public bool IsConstructed { get; }

        public int Number { get; }

        public GenericTag(TagClass cls, bool constructed, int number)
        {
            Class = cls;
            IsConstructed = constructed;
            Number = number;
        }

        public static explicit operator GenericTag(Tag tag)
        {
            return ReferenceEquals(tag, null) ? null : new GenericTag(tag.Class, tag.IsConstructed, tag.Number);
        }

        public static explicit operator Tag(GenericTag tag)
        {
            return ReferenceEquals(tag, null) ? null : new Tag(tag.Class, tag.IsConstructed, tag.Number);
        }

        public override bool Equals(object obj)
        {
            var other = obj as GenericTag;
            return !ReferenceEquals(other, null)
                && other.Class == Class
                && other.IsConstructed == IsConstructed
                && other.Number == Number;
        }

        public override int GetHashCode()
        {
            return (Number << 3) ^ ((int)Class << 1) ^ (IsConstructed ? 1 : 0);
        }

        public static bool operator ==(GenericTag a, GenericTag b)
        {
            if (ReferenceEquals(a, b))
            {
                return true;
            }
            if (ReferenceEquals(a, null) || ReferenceEquals(b, null))
            {
                return false;
            }
            return a.Equals(b);
        }

        public static bool operator !=(GenericTag a, GenericTag b)
        {
            return !(a == b);
        }

        public override string ToString()
        {
            return "[" + Class + (IsConstructed ? " C " : " P ") + Number + "]";
        }
    }
}
