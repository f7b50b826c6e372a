/*
 * Binds an anchor key to a message channel, with owner, anchor kind, queue, repositories and last
 * attachment time.
 */
using System;
using System.Collections.Generic;

namespace DORLERIA.Publications.Data
{
    public class MessageChannelBinding
    {
        public byte[] AnchorKey;

        public string OwnerName;

        public string AnchorKind;

        public string QueueIdentifier;

        public DateTime LastAttachment;

        public List<string> Repositories;
    }
}
