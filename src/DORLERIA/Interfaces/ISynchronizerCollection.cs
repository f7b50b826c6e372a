namespace DORLERIA.Interfaces
{
    public interface ISynchronizerCollection
    {
    }
}
