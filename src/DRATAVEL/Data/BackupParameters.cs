/*
 * Describes a backup request: label, disposition, media URI and timestamp.
 */
using System;

namespace DRATAVEL.Data
{
	public class BackupParameters
	{
		public string BackupLabel;
		public BackupDisposition Disposition;
		public string MediaURI;

		public DateTime Timestamp;

		public BackupParameters()
		{ }
	}
}
