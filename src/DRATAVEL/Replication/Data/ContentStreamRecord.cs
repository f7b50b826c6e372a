namespace DRATAVEL.Replication.Data
{
  /// <summary>
  /// A data stream that is provided externally with the backup streaming operation
  /// for the purpose of reading and replicating content where the native size of 
  /// the content exceeds the maximum size of a single data item and so cannot be 
  /// readily transferred as a single atomic item.
  /// </summary>
  public class ContentStreamRecord : ReplicationRecord
  {
    /// <summary>
    /// Gets or sets a storage key that identifies the data stream being provided in this record.
    /// </summary>
    public byte[] ContentKey;

    /// <summary>
    /// Gets or sets the length of the content data provided in this record.
    /// </summary>
    public long ContentLength;
  }
}
