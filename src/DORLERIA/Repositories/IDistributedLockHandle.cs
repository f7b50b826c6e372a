namespace DORLERIA.Repositories
{
    public interface IDistributedLockHandle
    {
    }
}
