namespace DRATAVEL.Replication
{
    /// <summary>
    /// One frame of a replication stream: the records between a replication header and its
    /// trailer.
    /// </summary>
    public interface IReplicationFrame
    {
    }
}
