/*
 * Reports a storage's key, name, schema version, last modification time and replication sequence
 * number.
 */
using System;

namespace DRATAVEL.Data
{
	public class StorageStatus
	{
		public byte[] StorageKey;
		public string StorageName;
		public string SchemaVersion;
		public DateTime LastModified;
		public int ReplicationSequence;

		public StorageStatus()
		{ }
	}
}
