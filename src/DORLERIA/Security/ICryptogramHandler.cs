namespace DORLERIA.Security
{
    public interface ICryptogramHandler
    {
    }
}
