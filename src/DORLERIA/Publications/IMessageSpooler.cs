namespace DORLERIA.Publications
{
    public interface IMessageSpooler
    {
    }
}
