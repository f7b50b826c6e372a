namespace DRATAVEL.Replication.Data
{
  /// <summary>
  /// A record that holds information about content bindings.
  /// </summary>
  public class ContentBindingRecord : ReplicationRecord
  {
    /// <summary>
    /// Gets or sets the storage machine name.
    /// </summary>
    public string MachineName;

    /// <summary>
    /// Gets or sets the uri.
    /// </summary>
    public string URI;
  }

}
