/*
 * Plain variable-length UTF-8 string type, built entirely from CharacterDataType.
 */
using SOLDATRA.DataTypes.Abstract;
using SOLDATRA.PhysicalSchema;

namespace SOLDATRA.DataTypes
{
    public class VARCHAR : CharacterDataType
    {
        public VARCHAR() : base(DataTypeIdentifier.VARCHAR)
        {
        }
    }
}
