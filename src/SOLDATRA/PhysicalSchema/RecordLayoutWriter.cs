using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Common;
using SOLDATRA.Language;
using SOLDATRA.Language.Abstract;
using SOLDATRA.LogicalSchema;

namespace SOLDATRA.PhysicalSchema
{
	/// <summary>
	/// Writes a record layout as variable-length integers: whether names follow, the field count,
	/// then for each field its type ID (as sent to the library), its maximum length and, with
	/// names, its name as UTF-8 bytes with their count. RecordLayoutReader reads it back.
	/// </summary>
	internal class RecordLayoutWriter
	{
		public byte[] Serialize(IEnumerable<Bucket> fields, bool includenames)
		{
			using (var stream = new MemoryStream())
			{
				Serialize(stream, fields, includenames);
				return stream.ToArray();
			}
		}

		public void Serialize(Stream stream, IEnumerable<Bucket> fields, bool includenames)
		{
			var list = fields.ToList();
			stream.WriteVarInteger(includenames ? 1 : 0);
			stream.WriteVarInteger(list.Count);
			foreach (var f in list)
			{
				var dt = f.BucketDataType;
				stream.WriteVarInteger((int)dt.SerializeAsTypeID);
				stream.WriteVarInteger(dt.MaximumLength);
				if (includenames)
				{
					var name = (f as INamedValue)?.Name ?? (f as IColumn)?.Name ?? string.Empty;
					stream.WriteVarBuffer(Encoding.UTF8.GetBytes(name));
				}
			}
		}
	}
}
