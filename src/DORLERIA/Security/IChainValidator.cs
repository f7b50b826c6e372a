namespace DORLERIA.Security
{
    public interface IChainValidator
    {
    }
}
