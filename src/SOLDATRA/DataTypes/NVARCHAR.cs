/*
 * An alias that behaves exactly like VARCHAR and reports VARCHAR's type identifier.
 */
using SOLDATRA.DataTypes.Abstract;
using SOLDATRA.LogicalSchema;
using SOLDATRA.PhysicalSchema;

namespace SOLDATRA.DataTypes
{
    class NVARCHAR : CharacterDataType, IDataTypeAlias
    {
        public NVARCHAR() : base(DataTypeIdentifier.VARCHAR)
        { }
    }
}
