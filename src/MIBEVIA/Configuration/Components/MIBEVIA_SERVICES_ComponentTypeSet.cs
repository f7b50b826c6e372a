/*
 * Lists, with typeof, the network node types for the validator and minter services, the client
 * node and its factory, in one private static array.
 */
using System;

using Common;

using MIBEVIA.Data;
using MIBEVIA.Data.Abstract;
using MIBEVIA.Data.Consensus;
using MIBEVIA.Data.Credentials;
using MIBEVIA.Data.Manifest;
using MIBEVIA.Data.Validation;
using MIBEVIA.Messages;
using MIBEVIA.Services.Abstract;

namespace MIBEVIA.Configuration.Components
{
    // Services for communication over the network between client and server.
    class MIBEVIA_SERVICES_ComponentTypeSet
    {
        private static readonly Type[] _types =
        {
            typeof(MIBEVIA.Network.Services.ValidatorNetworkNode),
            typeof(MIBEVIA.Network.Services.MinterNetworkNode),
            typeof(MIBEVIA.Network.VxClientNode),
            typeof(MIBEVIA.Network.VxClientFactory),
        };
    }
}
