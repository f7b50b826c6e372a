namespace DORLERIA.Replication
{
    public interface IReplicatorContext
    {
    }
}
