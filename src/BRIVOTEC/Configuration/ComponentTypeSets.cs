/*
 * Seven holder classes in BRIVOTEC.Configuration, each with an empty constructor and a private
 * static readonly Type array. Each array lists the types of one area: client, common diagnostics,
 * components, consensus, database, network and security. Every typeof entry is a compile-time
 * reference, so renaming, moving or deleting a listed type breaks the build until its entry here
 * is changed. The classes hold no other code.
 */
using System;

namespace BRIVOTEC.Configuration
{
    /// <summary>
    /// Client set: twelve entries in five groups marked by the inline comments, all under
    /// BRIVOTEC.Consensus and mostly in its Client sub-namespace.
    /// </summary>
    internal class BRIVOTEC_Client_ComponentTypeSet
    {
        /// <summary>
        /// Empty; instances carry no state, as the only field is static.
        /// </summary>
        public BRIVOTEC_Client_ComponentTypeSet()
        {
        }

        /// <summary>
        /// typeof accepts abstract types, so the abstract ControlOperation base sits in the list
        /// beside the concrete operations; each comma stands on its own line between entries.
        /// </summary>
        private static readonly Type[] _types = {
                                                    // Components:
                                                    typeof(BRIVOTEC.Consensus.Client.ContingentClientNode)
                                                    ,
                                                    // Initiation Operations:
                                                    typeof(BRIVOTEC.Consensus.Client.Operations.AttachOperation)
                                                    ,
                                                    typeof(BRIVOTEC.Consensus.Client.Operations.QueryOperation)
                                                    ,
                                                    typeof(BRIVOTEC.Consensus.Client.Operations.PutOperation)
                                                    ,
                                                    typeof(BRIVOTEC.Consensus.Client.Operations.GetOperation)
                                                    ,
                                                    // Maintenance Operations:
                                                    typeof(BRIVOTEC.Consensus.Client.Operations.StatusOperation)
                                                    ,
                                                    typeof(BRIVOTEC.Consensus.Client.Operations.AuthOperation)
                                                    ,
                                                    typeof(BRIVOTEC.Consensus.Client.Operations.Abstract.ControlOperation)
                                                    ,
                                                    // Statistics:
                                                    typeof(BRIVOTEC.Consensus.Statistics.StatisticsConverter)
                                                    ,
                                                    typeof(BRIVOTEC.Consensus.Statistics.ConsensusStatisticsDataSet)
                                                    ,
                                                    typeof(BRIVOTEC.Consensus.Statistics.FlowerBuilder)
                                                    ,
                                                    // Security:
                                                    typeof(BRIVOTEC.Consensus.Client.ClientSecurityContext)
                                                };
    }
}
namespace BRIVOTEC.Configuration
{
    /// <summary>
    /// Like five of the seven sets here, this class is internal and cannot be named from outside
    /// its assembly.
    /// </summary>
    internal class BRIVOTEC_Common_ComponentTypeSet
    {
        public BRIVOTEC_Common_ComponentTypeSet()
        {
        }

        /// <summary>
        /// Three entries, all from the BRIVOTEC.Diagnostics namespace. The array is readonly, so
        /// the reference cannot be reassigned, though its elements could still be changed in place.
        /// </summary>
        private static readonly Type[] _types = {
                                                    typeof(BRIVOTEC.Diagnostics.DebugVerifier),
                                                    typeof(BRIVOTEC.Diagnostics.ConsensusClientTraceFlag),
                                                    typeof(BRIVOTEC.Diagnostics.CubeMifTraceFlag)
                                                };
    }
}
namespace BRIVOTEC.Configuration
{
    /// <summary>
    /// The only public set in this file; the other six are internal.
    /// </summary>
    public class BRIVOTEC_Components_ComponentTypeSet
    {
        public BRIVOTEC_Components_ComponentTypeSet()
        {
        }

        /// <summary>
        /// Six entries from BRIVOTEC.Components and its SocketProxy and Abstract sub-namespaces,
        /// including AuthenticatedClient, AuthenticatedService and ServicePublisher.
        /// </summary>
        private static readonly Type[] _types = {
                                                    typeof(BRIVOTEC.Components.SocketProxy.SocketProxyForwarder),
                                                    typeof(BRIVOTEC.Components.SocketProxy.SocketProxyStub),
                                                    typeof(BRIVOTEC.Components.Abstract.UserNetworkNode),
                                                    typeof(BRIVOTEC.Components.AuthenticatedClient),
                                                    typeof(BRIVOTEC.Components.AuthenticatedService),
                                                    typeof(BRIVOTEC.Components.ServicePublisher)
                                                };
    }
}
namespace BRIVOTEC.Configuration
{
    internal class BRIVOTEC_Consensus_ComponentTypeSet
    {
        public BRIVOTEC_Consensus_ComponentTypeSet()
        {
        }

        /// <summary>
        /// Nine entries spread over four namespaces under BRIVOTEC: Consensus, Storage, Contingent
        /// and Security, the last holding the two P4759 entries.
        /// </summary>
        private static readonly Type[] _types = {
                                                    typeof(BRIVOTEC.Consensus.Abstract.ConsensusNode),
                                                    typeof(BRIVOTEC.Consensus.NetworkConsensusNode),
                                                    typeof(BRIVOTEC.Storage.Serialization.ContentLocatorSerializer),
                                                    typeof(BRIVOTEC.Storage.Exceptions.UnexpectedResultException),
                                                    typeof(BRIVOTEC.Storage.Exceptions.UnsuccessfulResultException),
                                                    typeof(BRIVOTEC.Storage.Data.ContentLocatorCollection),
                                                    typeof(BRIVOTEC.Contingent.ContingentManifestCache),
                                                    typeof(BRIVOTEC.Security.P4759.P4759AuthClient),
                                                    typeof(BRIVOTEC.Security.P4759.P4759AuthServer)
                                                };
    }
}
namespace BRIVOTEC.Configuration
{
    internal class BRIVOTEC_Database_ComponentTypeSet
    {
        public BRIVOTEC_Database_ComponentTypeSet()
        {
        }

        /// <summary>
        /// Three entries: the database factory and two setup data types from
        /// BRIVOTEC.Consensus.Data.Persistent.
        /// </summary>
        private static readonly Type[] _types = {
                                                    typeof(BRIVOTEC.Consensus.Database.BRIVOTECDatabaseFactory),
                                                    typeof(BRIVOTEC.Consensus.Data.Persistent.ConsensusKeySetupData),
                                                    typeof(BRIVOTEC.Consensus.Data.Persistent.ConsensusNodeSetupData)
                                                };
    }
}
namespace BRIVOTEC.Configuration
{
    internal class BRIVOTEC_Network_ComponentTypeSet
    {
        public BRIVOTEC_Network_ComponentTypeSet()
        {
        }

        /// <summary>
        /// Eighteen entries. Besides the Network namespaces, the list takes in
        /// BRIVOTEC.Infrastructure.ComponentRegistry and
        /// BRIVOTEC.Converters.NetworkAddressConverter. NetworkManager is the one unqualified name
        /// in the file; with only using System in scope, it resolves through
        /// BRIVOTEC.Configuration, BRIVOTEC, the global namespace or System.
        /// </summary>
        private static readonly Type[] _types = {
                                                    typeof(BRIVOTEC.Network.Logical.NetworkAdapter),
                                                    typeof(BRIVOTEC.Network.Sockets.LocalNetworkAdapter),
                                                    typeof(BRIVOTEC.Network.Sockets.InternetNetworkAdapter),
                                                    typeof(BRIVOTEC.Network.Services.ServiceResolver),
                                                    typeof(BRIVOTEC.Network.Services.ServiceDispatcher),
                                                    typeof(BRIVOTEC.Infrastructure.ComponentRegistry),
                                                    typeof(BRIVOTEC.Network.Exceptions.ServiceNameException),
                                                    typeof(BRIVOTEC.Network.Exceptions.ServicePublicationException),
                                                    typeof(BRIVOTEC.Network.Exceptions.TransmissionErrorException),
                                                    typeof(BRIVOTEC.Network.Exceptions.ServiceStatusException),
                                                    typeof(BRIVOTEC.Network.Exceptions.AuthenticationException),
                                                    typeof(BRIVOTEC.Network.Exceptions.NetworkBroadcastNotAllowedException),
                                                    typeof(BRIVOTEC.Network.Logical.Messages.AuthenticationMessage),
                                                    typeof(BRIVOTEC.Converters.NetworkAddressConverter),
                                                    typeof(BRIVOTEC.Network.Exceptions.PublicBindingsUnavailableException),
                                                    typeof(BRIVOTEC.Network.NetworkDefaults),
                                                    typeof(NetworkManager),
                                                    typeof(BRIVOTEC.Network.INetworkAdapterExtensions)
                                                };
    }
}
namespace BRIVOTEC.Configuration
{
    internal class BRIVOTEC_Security_ComponentTypeSet
    {
        public BRIVOTEC_Security_ComponentTypeSet()
        {
        }

        /// <summary>
        /// Eight entries from BRIVOTEC.Security and its Data and Abstract sub-namespaces.
        /// </summary>
        private static readonly Type[] _types = {
                                                    typeof(BRIVOTEC.Security.ISecurityProvider),
                                                    typeof(BRIVOTEC.Security.TimestampFactory),
                                                    typeof(BRIVOTEC.Security.SecurityFactory),
                                                    typeof(BRIVOTEC.Security.Data.RawPublicKeyInfo),
                                                    typeof(BRIVOTEC.Security.AccessTicketManager),
                                                    typeof(BRIVOTEC.Security.X509CertificateKeyMap),
                                                    typeof(BRIVOTEC.Security.Abstract.IAuthenticationProtocolHost),
                                                    typeof(BRIVOTEC.Security.IContingentAccessTicket)
                                                };
    }
}
