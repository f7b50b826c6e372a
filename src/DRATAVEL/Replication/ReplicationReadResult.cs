using DRATAVEL.Replication.Data;
using System;
using System.Collections.Generic;

namespace DRATAVEL.Replication
{
  /// <summary>
  /// Represents the results of a call to read an incremental portion of a replication stream.
  /// </summary>
  public class ReplicationReadResult
  {
    /// <summary>
    /// Gets or sets a data object that represents the header defining the most recent backup stream and
    /// whether it should be effective or not (e.g., nullified).
    /// </summary>
    public ReplicationHeader Header;

    /// <summary>
    /// Gets or sets a collection of <see cref="ReplicationRecord"/> instances that represent the replication data.
    /// </summary>
    public List<ReplicationRecord> Records;

    /// <summary>
    /// Gets or sets a data object that represents the trailer for the replication stream.  This is non-<c>null</c>
    /// when there are no further sets of updates to be found within the storage repository.
    /// </summary>
    public ReplicationTrailer Trailer;

    /// <summary>
    /// Gets the row identifier for the last record fetched; <c>0</c> if none were fetched;
    /// This represents the starting point in the replication data stream for the next
    /// replication batch; i.e., reads will proceed from this row identifier.
    /// </summary>
    public int RID;

    /// <summary>
    /// Gets the replication time stamp for the last record fetched; 
    /// <c>DateTime.MinValue</c> if none were fetched.
    /// </summary>
    public DateTime RTS;
  }
}
