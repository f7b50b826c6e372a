using System;

namespace DRATAVEL.Replication.Data
{
  /// <summary>
  /// Represents a set of direct-use attributes that are associated with a terminal record in a replication backup file or stream.
  /// </summary>
  public class ReplicationTrailer : ReplicationFrameRecord
  {
    /// <summary>
    /// Gets or sets the unique identifier for the replication stream; this is a consecutive integer for every replication frame; the last one being the trailer for the backup file/stream.
    /// </summary>
    public int RID;

    /// <summary>
    /// Gets or sets the replication time stamp of the last data returned by the backup stream.  This is only a useful value when the replication stream is finished.
    /// </summary>
    public DateTime LastRTS;

    /// <summary>
    /// Gets or sets a value indicating whether the backup file that is represented by the trailer is effective; i.e., 
    /// it's not revoked (or known to be corrupt).
    /// </summary>
    public bool IsEffective;
  }
}
