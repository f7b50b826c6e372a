using DORLERIA.Messages.Tables;
using System.Data;

namespace DORLERIA.Messages
{
    /// <summary>
    /// Message data set - represents in in-memory database.
    /// </summary>
    public class MessageDataSet : DataSet
    {
        /// <summary>
        /// Message table provides a record for each recentrly sent and/or received messages.
        /// </summary>
        public MessageTable      Messages  { get; }
        
        /// <summary>
        /// Channel table provides an entry for each message box that is being recieved and/or
        /// monitored for incoming mail.
        /// </summary>
        public ChannelTable      Channels  { get; }
        
        /// <summary>
        /// Publication table provides a temporary working table for unprocessed incoming publications
        /// per channel.
        /// </summary>
        public PublicationTable  Publications  { get; }
        
        /// <summary>
        /// Message Dataset Constructor
        /// </summary>
        public MessageDataSet() : base("AONMDS4620")  
        {
            // The tables are added in a fixed order: Messages, Channels, Publications. Each
            // property keeps a direct reference to its table, so callers need not look tables up
            // by name or index.
            this.Tables.Add(this.Messages     = new MessageTable());
            this.Tables.Add(this.Channels     = new ChannelTable());
            this.Tables.Add(this.Publications = new PublicationTable());
        }
    }
}
