namespace DORLERIA.Interfaces
{
    public interface IStaticStreamContent
    {
    }
}
