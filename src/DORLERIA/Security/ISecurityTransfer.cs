namespace DORLERIA.Security
{
    public interface ISecurityTransfer
    {
    }
}
