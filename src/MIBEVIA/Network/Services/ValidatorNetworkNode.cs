/*
 * Runs a validator node: it builds a VxValidatorService from the scheme URI and credential and
 * initializes it, reports itself as a validator in status replies, and sends validation requests
 * to the service while leaving every other request to the base node.
 */
namespace MIBEVIA.Network.Services {
	using System;
	using System.Threading.Tasks;

	using BRIVOTEC.Network;

	using MIBEVIA.Security;
	using MIBEVIA.Messages;
	using MIBEVIA.Messages.Abstract;

	using VXC_NODE = MIBEVIA.Network.Abstract.ServiceNode<VxValidatorService>;

	/// <summary>
	/// Provides a network node that functions as service validator.
	/// </summary>
	/// 
	public class ValidatorNetworkNode : VXC_NODE {
		public override VxValidatorService Service { get; }

		public ValidatorNetworkNode(
			 INetworkAdapter adapter,
			 string schemeuri, ICredential credential,
			 NetworkAddress address = null) : base(adapter, address) {

			// Stored after the base constructor runs, and read later by GetServiceStatus to fill
			// the status credential data.
			Credential = credential;

			Service = new VxValidatorService(
				schemeuri, credential);

			Service.Initialize();
		}
		protected override ServiceStatusResponse GetServiceStatus() {
			var status = base.GetServiceStatus();

			// The base status is taken first and only its kind and credential fields are
			// overwritten.
			status.Kind = MIBEVIA.Data.Network.ServiceKind.validator;
			status.Credential = Converters.SecurityConverter
				.GetCredentialData(Credential);

			return status;
		}

		protected override async Task<ServiceResponse> Transact(
			 ServiceRequest request) {

			ServiceResponse response;

			switch (request) {
				case ValidationRequest valreq:
					response = await Service.Validate(valreq);
					break;
				default:
					response = await base.Transact(request);
					break;
			}

			return response;
		}


	}
}
