using System.Threading.Tasks;

namespace DRATAVEL.Replication
{
    /// <summary>
    /// A place replication records to be written into a repository are read from.
    /// </summary>
    public interface IReplicationSource
    {
        Task<ReplicationWriteParameters> Read();
    }
}
