/*
 * The replication record for one piece of content: timestamp, content class, key, source, locator,
 * and the identifier, time and author of its change set.
 */
using System;

namespace DORLERIA.Streams.Data
{
    public class StreamReplicationStatus
    {
        public DateTime ReplicationTimestamp;
        public int ContentClass;
        public byte[] ContentKey;
        public String Source;
        public IStreamLocator Locator;
        public string ChangeSetIdentifier;
        public DateTime ChangeSetTime;
        public string Author;
    }
}
