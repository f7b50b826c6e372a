namespace DRATAVEL.Replication
{
  /// <summary>
  /// The root structure for replication data records.
  /// </summary>
  public abstract class ReplicationRecord
  {
  }
}
