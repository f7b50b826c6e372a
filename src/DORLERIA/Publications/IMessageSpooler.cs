using System.IO;
using System.Threading.Tasks;

using DORLERIA.Publications.Data;

namespace DORLERIA.Publications
{
    /// <summary>
    /// The workspace's spool of messages fetched from the message channels of its repositories.
    /// </summary>
    public interface IMessageSpooler
    {
        /// <summary>
        /// Stops the spooler once the work queued so far is done.
        /// </summary>
        Task DisposeAsync();

        /// <summary>
        /// Fetches new messages from the channels named by <paramref name="p"/> (all, when null).
        /// </summary>
        Task<ChannelStatus> Fetch(ChannelParameters p = null);

        /// <summary>
        /// The spooled messages <paramref name="p"/> selects.
        /// </summary>
        Task<MessageResultCollection> Read(MessageReadingParameters p = null);

        /// <summary>
        /// The message of the publication identifier <paramref name="pid"/>.
        /// </summary>
        Task<MessageResult> GetMessage(string pid);

        Task Clear();

        Task Save();

        void SaveTo(Stream destination);
    }
}
