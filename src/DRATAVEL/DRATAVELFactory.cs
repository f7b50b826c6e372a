/*
 * Each call returns a new CUBE4450Serializer, typed as ICUBEBinarySerializer.
 */
using QUASADEX.Attributes;
using QUASADEX.Commands;
using DRATAVEL.Serialization;

namespace DRATAVEL
{
    public static class DRATAVELFactory
    {
        public static Serialization.ICUBEBinarySerializer GetSerializer() => new Serialization.CUBE4450Serializer();
    }
}
