/*
 * Storage handler that turns one request message, given a function call context, into a single
 * message.
 */
using BRIVOTEC.Network;
using BRIVOTEC.Network.Abstract;
using DRATAVEL.Network.Abstract;

namespace BRIVOTEC.Storage.Abstract
{
    public interface IStorageService
    {
        Message ProcessRequest(IFunctionCallContext fcc, Message request);
    }
}
