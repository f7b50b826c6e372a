namespace DORLERIA.Collections
{
    public interface ILockHandle
    {
    }
}
