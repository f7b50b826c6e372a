/*
 * Reads a column as a boxed Guid via GetGuid, or null when the column holds a database NULL.
 */
using System.Data;

namespace Common.Data.Mappings
{
    public class GuidMapping : Mapping
    {
        public override object ReadValue(IDataReader reader)
        {
            if (reader.IsDBNull(Index))
            {
                return null;
            }
            else
            {
                return reader.GetGuid(Index);
            }
        }
    }
}
