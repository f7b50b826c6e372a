namespace DORLERIA.Changes
{
    public interface IChangeContainer
    {
    }
}
