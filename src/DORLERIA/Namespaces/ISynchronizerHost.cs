namespace DORLERIA.Namespaces
{
    public interface ISynchronizerHost
    {
    }
}
