namespace DORLERIA.Security
{
    public interface ICollectionProtectionKey
    {
    }
}
