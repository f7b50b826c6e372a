namespace DORLERIA.Collections
{
    public interface ILockEntry
    {
    }
}
