using SOLDATRA.LogicalSchema;
using SOLDATRA.Records;

namespace SOLDATRA.PhysicalSchema
{
	/// <summary>
	/// Reads one record as the library sends it: the null bitmap of the layout (a set bit marks a
	/// NULL field), then each field's fixed part in layout order, padded to four bytes; variable
	/// parts follow the fixed parts and are found through each field's header. NULL fields read
	/// as null. The values go to the record set in field order.
	/// </summary>
	internal class RecordDataReader
	{
		public object[] Deserialize(IRecordLayout layout, byte[] data)
		{
			var clayout = layout as ClientRecordLayout;
			var fields = layout.Fields;
			var values = new object[fields.Length];
			int offset = clayout?.BitmapSize ?? 0;
			for (int i = 0; i < fields.Length; i++)
			{
				var dt = fields[i].DataType;
				bool isnull = clayout != null && clayout.GetBitmapBit(data, i);
				values[i] = isnull ? null : dt.ExtractRecordValue(data, offset);
				offset += (dt.FixedPartLength + 3) & ~3;
			}
			return values;
		}
	}
}
