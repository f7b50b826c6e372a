namespace Serialization.BER
{
    /// <summary>
    /// Value view of a tag (class, constructed bit, number) that compares independently of the
    /// tag's runtime type and tag mode; a null tag converts to null.
    /// </summary>
    public sealed class GenericTag
    {
        // The value itself is a plain Tag, whose equality, hash and text already ignore the
        // runtime type.
        private readonly Tag _tag;

        public TagClass Class => _tag.Class;

        public bool IsConstructed => _tag.IsConstructed;

        public int Number => _tag.Number;

        public GenericTag(TagClass cls, bool constructed, int number)
        {
            _tag = new Tag(cls, constructed, number);
        }

        public static explicit operator GenericTag(Tag tag)
        {
            return ReferenceEquals(tag, null) ? null : new GenericTag(tag.Class, tag.IsConstructed, tag.Number);
        }

        public static explicit operator Tag(GenericTag tag)
        {
            return ReferenceEquals(tag, null) ? null : tag._tag;
        }

        public override bool Equals(object obj)
        {
            return obj is GenericTag other && _tag.Equals(other._tag);
        }

        public override int GetHashCode()
        {
            return _tag.GetHashCode();
        }

        public static bool operator ==(GenericTag a, GenericTag b)
        {
            return Equals(a, b);
        }

        public static bool operator !=(GenericTag a, GenericTag b)
        {
            return !Equals(a, b);
        }

        public override string ToString()
        {
            return _tag.ToString();
        }
    }
}
