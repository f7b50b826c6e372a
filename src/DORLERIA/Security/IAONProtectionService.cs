namespace DORLERIA.Security
{
    public interface IAONProtectionService
    {
    }
}
