using System.Collections.Generic;
using System.IO;
using System.Text;
using Common;
using SOLDATRA.Factory;
using SOLDATRA.LogicalSchema;
using SOLDATRA.Records;

namespace SOLDATRA.PhysicalSchema
{
	/// <summary>
	/// Reads a record layout as RecordLayoutWriter writes it; fields without a name get none.
	/// </summary>
	internal class RecordLayoutReader
	{
		public IEnumerable<IRecordField> Deserialize(byte[] hdata)
		{
			var result = new List<IRecordField>();
			using (var stream = new MemoryStream(hdata))
			{
				bool names = stream.ReadVarInteger() != 0;
				int count = stream.ReadVarInt32();
				for (int i = 0; i < count; i++)
				{
					var typeid = (DataTypeIdentifier)stream.ReadVarInt32();
					int maxlength = stream.ReadVarInt32();
					string name = names ? Encoding.UTF8.GetString(stream.ReadVarBuffer()) : null;
					var dt = DataTypeFactory.Create(typeid);
					if (0 < maxlength) dt = dt.WithMaximumLength(maxlength);
					result.Add(new ClientRecordField(i, dt, name));
				}
			}
			return result;
		}
	}
}
