using System;

namespace DRATAVEL.Replication.Data
{
  /// <summary>
  /// Represents a storage keyed object that describes data that is saved for message system content.  Anchors are
  /// different form content in that the anchor contains the attributes received for a given piece of content; 
  /// anchors describe attributes that were received at the time of (or after) the content was accepted.
  /// </summary>
  public class AnchorReplicationRecord : ReplicationRecord
  {
    /// <summary>
    /// Gets or sets the 20-byte storage key that represents the anchor object.
    /// </summary>
    public byte[] AnchorKey;

    /// <summary>
    /// Gets or sets the content length for the anchor.
    /// </summary>
    public long ContentLength;

    /// <summary>
    /// Gets or sets the replicated event time; this is when the anchor row was created or updated/modified.
    /// </summary>
    public DateTime RTS;
  }
}
