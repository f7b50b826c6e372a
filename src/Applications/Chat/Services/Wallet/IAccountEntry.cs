/*
 * One wallet account file: its accessor, file name, XML document, scheme and unit, plus an
 * asynchronous lock that can be shared or exclusive.
 */
using DORLERIA.Interfaces;

namespace Applications.Chat.Services.Wallet
{
    public interface IAccountEntry
    {
        IFileAccessor Accessor { get; }
        AccountXmlDocument Document { get; }
        string FileName { get; }
        Scheme Scheme { get; }
        string Unit { get; }
        System.Threading.Tasks.Task Lock(bool exclusive);
        System.Threading.Tasks.Task UnLock();
    }
}
