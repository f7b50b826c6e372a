/*
 * Describes a large character object held through an 8-byte reference. It is surfaced as a string
 * and serialized as NETWORK_CHAR, the identifier that TEXT_NetworkBlob reports.
 */
using SOLDATRA.DataTypes.Abstract;
using SOLDATRA.LogicalSchema;
using SOLDATRA.PhysicalSchema;
using System;

namespace SOLDATRA.DataTypes
{
    class TEXT : ImageDataType
    {
        public TEXT()
            : base(DataTypeIdentifier.TEXT)
        {
        }

        public override Type GetRuntimeType()
        {
            return typeof(string);
        }

        protected override DataTypeIdentifier GetSerializationDataType()
        {
            return DataTypeIdentifier.NETWORK_CHAR;
        }
    }
}
