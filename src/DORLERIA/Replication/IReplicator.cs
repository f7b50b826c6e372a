namespace DORLERIA.Replication
{
    public interface IReplicator
    {
    }
}
