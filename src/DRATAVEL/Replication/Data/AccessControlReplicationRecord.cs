using System;

namespace DRATAVEL.Replication.Data
{
  /// <summary>
  /// Represents an association of privilege to a given user of the application.
  /// </summary>
  public class AccessControlReplicationRecord : ReplicationRecord
  {
    /// <summary>
    /// Gets or sets the user's name.
    /// </summary>
    public string UserName;

    /// <summary>
    /// Gets or sets the numeric privilege value of the user; see <see cref="DRATAVEL.Security.UserPrivilege"/>.
    /// </summary>
    public int Privilege;

    /// <summary>
    /// Gets or sets the time when this object was first saved.  This is a read-only attribute.
    /// </summary>
    public DateTime CreatedTime;
  }
}
