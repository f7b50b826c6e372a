namespace DORLERIA.Security
{
    public interface ICollectionSecurity
    {
    }
}
