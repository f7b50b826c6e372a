using System;

namespace DRATAVEL.Replication.Data
{
  /// <summary>
  /// Represents the retention policy data record.
  /// </summary>
  public class PolicyReplicationRecord : ReplicationRecord
  {
    /// <summary>
    /// Gets or sets the storage key of the retention policy object.
    /// </summary>
    public byte[] PolicyKey;

    /// <summary>
    /// Gets or sets the name of the user who created the policy.
    /// </summary>
    public string PolicyOwner;

    /// <summary>
    /// Gets or sets the name of the policy.
    /// </summary>
    public string StorageGroup;

    /// <summary>
    /// Gets or sets a time stamp when the policy object was first created.
    /// </summary>
    public DateTime CreatedTime;
    
    /// <summary>
    /// Gets or sets the time when the the retention policy was last collected.  Data items
    /// with RTS values that are greater than or equal to this time are considered to be more
    /// current than this policy.
    /// </summary>
    public DateTime LastCollected;

    /// <summary>
    /// Gets or sets the billable storage usage for this storage group and policy.
    /// </summary>
    public long BSUsed;

    /// <summary>
    /// Gets or sets the SPECIAL/PROBLEMATIC billable storage usage for this storage group and policy.
    /// </summary>
    public long BSPurchased;
  }
}
