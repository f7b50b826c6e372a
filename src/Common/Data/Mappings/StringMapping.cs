/*
 * Reads a column with GetString, returning null for a database NULL.
 */
using System.Data;

namespace Common.Data.Mappings
{
    public class StringMapping : Mapping
    {
        public override object ReadValue(IDataReader reader)
        {
            return reader.IsDBNull(Index) ? null : reader.GetString(Index);
        }
    }
}
