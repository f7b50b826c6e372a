namespace DRATAVEL.Replication
{
    /// <summary>
    /// Reads the replication records of a repository database.
    /// </summary>
    public interface IReplicationReader
    {
        ReplicationReadResult ReplicationRead(ReplicationReadParameters parameters);
    }
}
