namespace DRATAVEL.Replication.Data
{
  /// <summary>
  /// Represents the primary content data record, with the full-text used as a basis for the content referenced
  /// by the storage key value.
  /// </summary>
  public class ContentReplicationRecord : ReplicationRecord
  {
    /// <summary>
    /// Gets or sets a storage key that identifies the data stream being provided in this record.
    /// </summary>
    public byte[] ContentKey;

    /// <summary>
    /// Gets or sets the length of the content data provided in this record.
    /// </summary>
    public long ContentLength;

    /// <summary>
    /// Gets or sets a data item that describes the contents of this data stream.
    /// </summary>
    public ContentRecordDisposition Disposition;

    /// <summary>
    /// Gets or sets the byte data that represents the stream for the content. This data item may be omitted;
    /// in such cases, the parser must replicate an external content stream (see <seealso cref="ContentStreamRecord"/> for information 
    /// about the data that may be provided for external replication).
    /// </summary>
    public byte[] Content;
  }
}
