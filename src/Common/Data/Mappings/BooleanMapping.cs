/*
 * Reads a column as a boxed bool via GetBoolean, or null when the column holds a database NULL.
 */
using System.Data;

namespace Common.Data.Mappings
{
    public class BooleanMapping : Mapping
    {
        public override object ReadValue(IDataReader reader)
        {
            if (reader.IsDBNull(Index))
            {
                return null;
            }
            else
            {
                return reader.GetBoolean(Index);
            }
        }
    }
}
