/*
 * Adds a Task-returning Bind with the same defaults as the synchronous one.
 */
using BRIVOTEC.Network.Logical.Data;
using System.Threading.Tasks;

namespace BRIVOTEC.Network
{
    public interface INetworkAdapterAsync: INetworkAdapter
    {
        Task BindAsync(object argument, BindAction action = BindAction.Bind);
    }
}
