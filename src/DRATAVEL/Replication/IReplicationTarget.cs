using System.Threading.Tasks;

namespace DRATAVEL.Replication
{
    /// <summary>
    /// A place replication records read from a repository are written to.
    /// </summary>
    public interface IReplicationTarget
    {
        Task Write(ReplicationReadResult repldata);
    }
}
