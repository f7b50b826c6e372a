/*
 * Reads date-time columns either as UTC-tagged DateTime values or as round-trip ISO 8601 strings,
 * with null for a database NULL.
 */
using System.Data;

namespace Common.Data.Mappings
{
    public class DateTimeMapping : Mapping
    {
        public override object ReadValue(IDataReader reader)
        {
            if (reader.IsDBNull(Index))
                return null;
            else
            {
                System.DateTime dt = reader.GetDateTime(Index);

                // Keeps the same ticks but marks Kind as Utc, so 10:00 read from the column stays
                // 10:00 and is then treated as UTC.
                dt = new System.DateTime(dt.Ticks, System.DateTimeKind.Utc);
                return dt;
            }
        }
    }

    public class DateTimeToStringMapping : Mapping
    {
        public override object ReadValue(IDataReader reader)
        {
            string result = null;

            if (!reader.IsDBNull(Index))
            {
                result = reader.GetDateTime(Index).ToString("O");   // to standard DateTime format
            }

            return result;
        }
    }
}
