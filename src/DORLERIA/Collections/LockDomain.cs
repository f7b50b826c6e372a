namespace DORLERIA.Collections
{
    public enum LockDomain
    {
        Local = 0,
        Master
    }
}
