namespace DORLERIA.Security
{
    public interface IGroupSecurityMapper
    {
    }
}
