using DRATAVEL.Replication.Data;
using System.Collections.Generic;

namespace DRATAVEL.Replication
{
  /// <summary>
  /// Represents the parameters associated with streaming a set of replication records into a storage repository.
  /// </summary>
  public class ReplicationWriteParameters
  {
    /// <summary>
    /// Gets or sets the replication collection of <see cref="ReplicationRecord"/> instances.
    /// </summary>
    public List<ReplicationRecord> Records;
  }
}
