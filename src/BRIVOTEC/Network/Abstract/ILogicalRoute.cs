/*
 * A logical route: the adapter address it uses and its metric.
 */
namespace BRIVOTEC.Network.Abstract
{
    public interface ILogicalRoute
    {
        NetworkAddress AdapterAddress { get; }
        int Metric { get; }
    }
}
