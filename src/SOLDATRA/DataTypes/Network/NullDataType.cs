/*
 * Alias type for null values. It has no storage, is identified by BasicLimit and is surfaced as
 * Object.
 */
using SOLDATRA.DataTypes.Abstract;
using SOLDATRA.LogicalSchema;
using SOLDATRA.PhysicalSchema;
using System;

namespace SOLDATRA.DataTypes.Network
{
    class NullDataType : DataType, IDataTypeAlias
    {
        /// <summary>
        /// Passes a zero fixed length, so the type reserves no storage.
        /// </summary>
        public NullDataType() : base(DataTypeIdentifier.BasicLimit, 0)
        {
        }

        public override Type GetRuntimeType() => typeof(Object);
    }
}
