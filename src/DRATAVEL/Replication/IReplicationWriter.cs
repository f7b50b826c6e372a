namespace DRATAVEL.Replication
{
    /// <summary>
    /// Writes replication records into a repository database.
    /// </summary>
    public interface IReplicationWriter
    {
        void Write(ReplicationWriteParameters p);
    }
}
