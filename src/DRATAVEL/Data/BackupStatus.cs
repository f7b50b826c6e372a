/*
 * Reports a stored backup: its ID, label, media URI, disposition, creation and modification times,
 * and parameters kept as a string.
 */
using System;

namespace DRATAVEL.Data
{
	public class BackupStatus
	{
		public int BackupID;
		public string BackupLabel;
		public string MediaURI;
		public BackupDisposition Disposition;
		public DateTime CreatedTime;
		public DateTime ModifiedTime;
		public string BackupParameters;

		public BackupStatus()
		{ }
	}
}
