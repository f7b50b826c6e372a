namespace DRATAVEL.Replication.Data
{
  /// <summary>
  /// NOT CURRENTLY USED.
  /// </summary>
  public class CertificateReplicationRecord : ReplicationRecord
  {
  }

}
