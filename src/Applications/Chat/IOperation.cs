/*
 * An operation exposes its context, runs asynchronously through Execute and renders a debug
 * string.
 */
using Applications.Chat.Operations;
using System.Threading.Tasks;

namespace Applications.Chat
{
    public interface IOperation
    {
        OperationContext Context { get; }
        string ToDebugString();
        Task Execute();       
    }
}
