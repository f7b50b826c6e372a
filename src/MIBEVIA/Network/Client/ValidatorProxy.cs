using System.Threading.Tasks;
using BRIVOTEC.Network;
using MIBEVIA.Messages;

namespace MIBEVIA.Network.Client
{
    /// <summary>
    /// Sends validation requests through the owning node to the service address given at
    /// construction.
    /// </summary>
    internal class ValidatorProxy : IValidatorService
    {
        private ClientServiceManager Manager { get; }

        public NetworkAddress ServiceAddress { get; }

        public ValidatorProxy(ClientServiceManager manager, NetworkAddress sa)
        {
            Manager = manager;
            ServiceAddress = sa;
        }

        public Task<ValidationResponse> Validate(ValidationRequest request)
            => Manager.Node.Transact<ValidationRequest, ValidationResponse>(request, ServiceAddress);
    }
}
