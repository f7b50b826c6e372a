using System.Threading.Tasks;

using Common;

using DORLERIA.Publications.Data;
using DORLERIA.Security;

namespace DORLERIA.Messages
{
    /// <summary>
    /// What a message channel entry needs from the message spooler that owns it.
    /// </summary>
    internal interface IMessageSpoolerToEntry
    {
        /// <summary>
        /// Gets the certificate resolver of the spooler.
        /// </summary>
        ICertificateResolver Resolver { get; }

        /// <summary>
        /// Hands the result of a channel's search to the spooler, which converts and captures the messages.
        /// </summary>
        Task<MessageResult[]> ApplySearchResult(MessageChannelEntry entry, PublicationSearchResult result);

        /// <summary>
        /// Queues an event on the spooler's queue.
        /// </summary>
        void QueueEvent(WaitableEvent e);

        /// <summary>
        /// Tells the spooler that the entry's binding changed.
        /// </summary>
        void SetModified(MessageChannelEntry entry);
    }
}
