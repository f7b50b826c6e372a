namespace DORLERIA.Security
{
    public interface IGroupSecurityFactory
    {
    }
}
