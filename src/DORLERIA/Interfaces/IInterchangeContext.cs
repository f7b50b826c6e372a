namespace DORLERIA.Interfaces
{
    public interface IInterchangeContext
    {
    }
}
