/*
 * Contract for a validator that answers a validation request with a response asynchronously.
 */
namespace MIBEVIA;

using System.Threading.Tasks;

using MIBEVIA.Data;
using MIBEVIA.Data.Consensus;
using MIBEVIA.Data.Network;
using MIBEVIA.Data.Services;
using MIBEVIA.Messages;
using MIBEVIA.Services;

public interface IValidatorService
{ 
	Task<ValidationResponse> Validate(ValidationRequest request);
}
