/*
 * Declares the delegate for events that carry AccessTokenEventArgs to handlers.
 */
using BRIVOTEC.Network;
using BRIVOTEC.Network.Services.Resolver;
using BRIVOTEC.Security.Data;

namespace BRIVOTEC.Consensus.Client.Events
{
    public delegate void AccessTokenEventHandler(object sender, AccessTokenEventArgs args);
}
