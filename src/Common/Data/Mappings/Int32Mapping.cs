/*
 * Mapping classes for integer columns: plain int and long values, int converted to string or bool,
 * and long converted to decimal. Each returns null for a database NULL except the bool form.
 */
using System.Data;

namespace Common.Data.Mappings
{
    public class Int32Mapping : Mapping
    {
        public override object ReadValue(IDataReader reader)
        {
            // Casting to object gives both branches of the conditional a common type.
            return reader.IsDBNull(Index) ? null : reader.GetInt32(Index) as object;
        }
    }

    public class Int32ToStringMapping : Mapping
    {
        public override object ReadValue(IDataReader reader)
        {
            return reader.IsDBNull(Index) ? null : $"{reader.GetInt32(Index)}";
        }
    }

    public class Int32ToBooleanMapping : Mapping
    {
        public override object ReadValue(IDataReader reader)
        {
            // NULL and 0 give false; any other value, such as 5 or -1, gives true.
            int v = reader.IsDBNull(Index) ? 0 : reader.GetInt32(Index) == 0 ? 0 : 1;

            return v != 0;
        }
    }

    public class Int64ToDecimalMapping : Mapping
    {
        public override object ReadValue(IDataReader reader)
        {
            return reader.IsDBNull(Index) ? null : (object)new decimal(reader.GetInt64(Index));
        }
    }

    public class Int64Mapping : Mapping
    {
        public override object ReadValue(IDataReader reader)
        {
            return reader.IsDBNull(Index) ? null : reader.GetInt64(Index) as object;
        }
    }
}
