/*
 * Static tag fields for the universal types in use, plus context-class tags numbered 0 to 2: the P
 * fields are primitive and the C fields are constructed. TagSet.Universal reflects over these
 * fields, so each field name becomes its tag's descriptor name. A TagDescriptor attribute sets
 * EncodeAs, which the pretty printer uses to choose integer, text, date or object-identifier
 * rendering. Fields without the attribute get a descriptor carrying only their name and print in
 * the printer's default hex form. A field added here is registered automatically the next time the
 * Universal set is initialized.
 */
namespace Serialization.BER
{
    public static class UniversalTags
    {
        public static Tag BOOLEAN = new X690Tag(TagClass.UNIVERSAL, false, 0x01);
        [TagDescriptor(EncodeAs=TagDataFormat.integer)]
        public static Tag INTEGER = new X690Tag(TagClass.UNIVERSAL, false, 0x02);
        public static Tag BIT_STRING = new X690Tag(TagClass.UNIVERSAL, false, 0x03);
        public static Tag OCTET_STRING = new X690Tag(TagClass.UNIVERSAL, false, 0x04);
        public static Tag NULL = new X690Tag(TagClass.UNIVERSAL, false, 0x05);
        [TagDescriptor(EncodeAs = TagDataFormat.objectidentifier)]
        public static Tag OBJECT_IDENTIFIER = new X690Tag(TagClass.UNIVERSAL, false, 0x06);
        public static Tag ENUMERATED = new X690Tag(TagClass.UNIVERSAL, false, 0x0a);
        [TagDescriptor(EncodeAs=TagDataFormat.text)]
        public static Tag UTF8String = new X690Tag(TagClass.UNIVERSAL, false, 0x0c);
        /// <summary>
        /// SEQUENCE and SET_OF are the only universal tags built as constructed, so the printer
        /// recurses into their child nodes.
        /// </summary>
        public static Tag SEQUENCE = new X690Tag(TagClass.UNIVERSAL, true, 0x10);
        public static Tag SET_OF = new X690Tag(TagClass.UNIVERSAL, true, 0x11);
        [TagDescriptor(EncodeAs = TagDataFormat.text)]
        public static Tag PrintableString = new X690Tag(TagClass.UNIVERSAL, false, 0x13);
        [TagDescriptor(EncodeAs = TagDataFormat.text)]
        public static Tag T61String = new X690Tag(TagClass.UNIVERSAL, false, 0x14);
        [TagDescriptor(EncodeAs = TagDataFormat.text)]
        public static Tag IA5String = new X690Tag(TagClass.UNIVERSAL, false, 0x16);
        [TagDescriptor(EncodeAs= TagDataFormat.date)]
        public static Tag UTCTime = new X690Tag(TagClass.UNIVERSAL, false, 0x17);
        [TagDescriptor(EncodeAs = TagDataFormat.date)]
        public static Tag GeneralizedTime = new X690Tag(TagClass.UNIVERSAL, false, 0x18);

        public static Tag CS0P = new X690Tag(TagClass.CONTEXT, false, 0x00);
        public static Tag CS1P = new X690Tag(TagClass.CONTEXT, false, 0x01);
        public static Tag CS2P = new X690Tag(TagClass.CONTEXT, false, 0x02);

        public static Tag CS0C = new X690Tag(TagClass.CONTEXT, true, 0x00);
        public static Tag CS1C = new X690Tag(TagClass.CONTEXT, true, 0x01);
        public static Tag CS2C = new X690Tag(TagClass.CONTEXT, true, 0x02);
    }
}
