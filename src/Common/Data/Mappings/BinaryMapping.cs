/*
 * Reads a column as binary data through ReadBinary, returning null for a database NULL.
 */
using System.Data;

namespace Common.Data.Mappings
{    
    public class BinaryMapping : Mapping
    {
        public override object ReadValue(IDataReader reader)
        {
            return reader.IsDBNull(Index) ? null : reader.ReadBinary(Index, false);
        }
    }
}
