/*
 * Holds one fixed array of host-side component types: the chat server, its serializer, operation
 * extensions, two converters, and authentication and credential services.
 */
namespace Applications.Chat.Configuration;

using System;


class CHAT_HOST_ComponentTypeSet
{

    /// <summary>
    /// static readonly fixes only the array reference; the elements of the array could still be
    /// replaced in place.
    /// </summary>
    static readonly Type[] _types = [

        typeof(ChatServer),
        typeof(Serialization.ChatApiSerializer),
        typeof(Operations.IOperationExtensions),




        typeof(Converters.ParticipantConverter),





        typeof(Services.CubeAuthenticationHandshake),
        typeof(Services.DIGID.P4653CredentialStoreClient),
        typeof(Services.DIGID.DigidClientManager),
        typeof(Services.DIGID.DigidTokenHandler),
        
        typeof(Converters.ManifestConverter)

];
}
