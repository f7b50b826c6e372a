/*
 * Contract for a minter: Join, Mint and Melt each take a request message and return the matching
 * response asynchronously.
 */
namespace MIBEVIA;

using System.Net.Http;
using System.Threading.Tasks;

using MIBEVIA.Data;
using MIBEVIA.Data.Coins;
using MIBEVIA.Data.Network;
using MIBEVIA.Data.Services;
using MIBEVIA.Messages;
using MIBEVIA.Services;

public interface IMinterService
{
    Task<JoinResponse> Join(JoinRequest request);

    Task<MintResponse> Mint(MintRequest request);

    Task<MeltResponse> Melt(MeltRequest request);
}
