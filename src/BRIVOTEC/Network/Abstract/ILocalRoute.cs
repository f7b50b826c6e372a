/*
 * A logical route that also carries an INetworkNode.
 */
namespace BRIVOTEC.Network.Abstract {
    public interface ILocalRoute: ILogicalRoute {
        INetworkNode Node { get; }
    }
}
