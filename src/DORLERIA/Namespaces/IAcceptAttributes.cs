namespace DORLERIA.Namespaces
{
    public interface IAcceptAttributes
    {
    }
}
