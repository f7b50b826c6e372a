using System;

namespace DRATAVEL.Replication.Data
{
  /// <summary>
  /// Represents the data structure that is the first record in a backup file.  This structure contains some
  /// unique identifiers that are used by file source spectators during unexpected file source switching.
  /// </summary>
  public class BackupFileHeader : ReplicationRecord
  {
    /// <summary>
    /// Gets or sets a unique string that identifies the type, version, and host that created this backup file.
    /// </summary>
    public string CreatorID;

    /// <summary>
    /// Gets or sets the time when the source backup stream was first initiated.
    /// </summary>
    public DateTime CreationTime;

    /// <summary>
    /// Not currently used; intended to be the backup file format level that indicates the version 
    /// of the data structures associated with this backup file.  Currently, this is enforced by the
    /// enclosing data scheme and the use of the OBTANOR library, which stamps each backup file with metadata 
    /// that enumerates the version of all the data types; the OBTANOR library is strict about the use of
    /// this versioning stamp.
    /// </summary>
    public int Format;

    /// <summary>
    /// Gets or sets the 20-byte unique identifier for this backup stream.
    /// </summary>
    public byte[] StorageIdentifier;

    /// <summary>
    /// Gets or sets the local name of the host that created this backup file.  This is intended to be used
    /// by file source watcher to trigger switch between different file sources during backup.
    /// </summary>
    public string MachineName;
  }
}
