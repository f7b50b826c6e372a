namespace DRATAVEL.Replication
{
  /// <summary>
  /// A data structure for frame records; these are the top-level constructs
  /// in the data replication stream; i.e., they do not reside within other
  /// records but in their own name space.
  /// </summary>
  public abstract class ReplicationFrameRecord : ReplicationRecord
  {
  }
}
