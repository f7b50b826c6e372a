using System;

namespace DRATAVEL.Replication.Data
{
  /// <summary>
  /// A data structure that holds information about retention records as collected or produced by browsing
  /// of anchors or attachments.  Retention records show that a given data item was either browsed or found
  /// to be active in connection with a given retention policy view of the repository.
  /// </summary>
  public class RetentionReplicationRecord : ReplicationRecord
  {
    /// <summary>
    /// Gets or sets the retention collection initial bound for this retention record (i.e., time was when first collection was successful).
    /// </summary>
    public DateTime StartTime;

    /// <summary>
    /// Gets or sets the retention collection termination bound for this retention record (i.e., time was when success was recognized).
    /// </summary>
    public DateTime EndTime;

    /// <summary>
    /// Gets or sets the storage policy key that initiated the insertion of this retention record for associated item kind with its item key.
    /// </summary>
    public byte[] PolicyKey;

    /// <summary>
    /// Gets or sets the 20-byte key that identifies anchor or attachment that is referenced by the given policy.
    /// </summary>
    public byte[] ItemKey;

    /// <summary>
    /// Gets or sets the application-defined kind of retention record, which must be a value greater than zero, that identifies the actor
    /// that inserted the reference.
    /// </summary>
    public int ItemKind;
  }
}
