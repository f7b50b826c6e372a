using DRATAVEL.Replication.Data;
using System;

namespace DRATAVEL.Replication
{
  /// <summary>
  /// Represents the parameters used to read a replication stream.
  /// </summary>
  public class ReplicationReadParameters
  {
    /// <summary>
    /// Gets or sets an inclusive after limit on the time stamp.
    /// </summary>
    public DateTime RTSAfter;
    
    /// <summary>
    /// Gets or sets an inclusive before limit on the time stamp.
    /// </summary>
    public DateTime RTSBefore;

    /// <summary>
    /// Gets or sets the maximum count for the number of frame
    /// records to return.
    /// </summary>
    public int MaxCount;

    /// <summary>
    /// Gets or sets a kind that identifies the records that
    /// must be replicated.
    /// </summary>
    public ReplicationEntityKind EntityKind;

    /// <summary>
    /// Gets or sets a key that identifies the entity to be replicated. This is only a relevant 
    /// parameter when <see cref="EntityKind"/> is not <c>null</c>.
    /// </summary>
    public byte[] EntityKey;

    /// <summary>
    /// Gets or sets the row identifier value that determines where in the data stream to start replication;
    /// the read action will return frames with RIDs greater than this one.
    /// </summary>
    public int RID;
  }
}
