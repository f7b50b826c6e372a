using System;

namespace DRATAVEL.Replication.Data
{
  /// <summary>
  /// Represents an attachment record, with this content and records about it.  There can be many attachments for a given anchor.
  /// </summary>
  public class AttachmentReplicationRecord : ReplicationRecord
  {
    /// <summary>
    /// Gets or sets the 20-byte storage key that represents the anchor object for this attachment.
    /// </summary>
    public byte[] AnchorKey;

    /// <summary>
    /// Gets or sets the 20-byte storage key that represents the content object for this attachment.
    /// </summary>
    public byte[] ContentKey;

    /// <summary>
    /// Gets or sets the content type as specified by the application.
    /// </summary>
    public string ContentType;

    /// <summary>
    /// Gets or sets the attachment index as set by the application at attachment creation.
    /// </summary>
    public string ContentIndex;

    /// <summary>
    /// Gets or sets the time when the attachment record associating the given content key value with the given anchor key value was inserted.
    /// </summary>
    public DateTime InsertTime;

    /// <summary>
    /// Gets or sets the time when the attachment record associating the given content key value with the given anchor key value was updated and/or changed.
    /// </summary>
    public DateTime UpdateTime;

    /// <summary>
    /// Gets or sets the time when the attachment record associating the given content key value with the given anchor key value was marked as being deleted (zero valued if not deleted yet).
    /// </summary>
    public DateTime DeleteTime;

    /// <summary>
    /// Gets or sets the actual binary content itself.
    /// </summary>
    public byte[] Content;
  }
}
