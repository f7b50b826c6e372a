/*
 * Converts an integer column into a value of the enum type given at construction.
 */
using System;
using System.Data;

namespace Common.Data.Mappings
{
    public class EnumMapping : Mapping
    {
        private Type EnumType { get; }

        public EnumMapping(Type type)
        {
            EnumType = type;
        }

        public override object ReadValue(IDataReader reader)
        {
            // NULL becomes 0, and Enum.ToObject also accepts values the enum does not define.
            int v = reader.IsDBNull(Index) ? 0 : reader.GetInt32(Index);

            return Enum.ToObject(EnumType, v);
        }
    }
}
