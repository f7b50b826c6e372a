using SOLDATRA.LogicalSchema;
using System.Collections.Generic;
using System.IO;

namespace SOLDATRA.JIT
{
	/// <summary>
	/// Encodes lock requests as the operand of LockSelect: four bytes each, the lock type, the
	/// lock mode, the schema ID and the table ID (an ID of -1, not applicable, becomes 0xFF).
	/// </summary>
	internal static class LockRequestWriter
	{
		public static byte[] Encode(IEnumerable<ILockRequest> requests)
		{
			using (var stream = new MemoryStream())
			{
				foreach (var r in requests)
				{
					stream.WriteByte((byte)r.LockType);
					stream.WriteByte((byte)r.LockMode);
					stream.WriteByte((byte)r.SchemaID);
					stream.WriteByte((byte)r.TableID);
				}
				return stream.ToArray();
			}
		}
	}
}
