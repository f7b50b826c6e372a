namespace DORLERIA.Repositories
{
    /// <summary>The distributed lock manager of a repository, reached as a repository service.</summary>
    public interface IDistributedLockingService
    {
        /// <summary>A handle for a lock on the anchor, exclusive or shared; nothing is locked until it is acquired.</summary>
        IDistributedLockHandle OpenHandle(byte[] anchorkey, bool exclusive);
    }
}
