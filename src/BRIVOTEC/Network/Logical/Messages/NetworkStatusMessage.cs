/*
 * Network status message holding optional user text and a list of content items, built fluently.
 * Each With method returns the same instance, skips null input and creates Contents on first use.
 * ToString prints NES-Q or NES-R, followed by the contents in parentheses whenever the list
 * exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using BRIVOTEC.Security;

namespace BRIVOTEC.Network.Logical.Messages
{
    public class NetworkStatusMessage : Message
    {
        public const ushort TypeID = 0x0100;

        public string UserText;
        public List<object> Contents;

        public NetworkStatusMessage() : base() { }

        public NetworkStatusMessage WithContent(
            object content)
        {
            if (null != content)
            {
                Contents = Contents ?? new List<object>();
                Contents.Add(content);
            }

            return this;
        }

        public NetworkStatusMessage WithContents(
            IEnumerable<object> contents)
        {
            if (null != contents)
            {
                Contents = Contents ?? new List<object>();
                Contents.AddRange(contents);
            }

            return this;
        }

        public NetworkStatusMessage WithTimestamp(
            DateTime argument)
        {
            Timestamp = argument;
            return this;
        }

        /// <summary>
        /// Stamps the message with the next value from TimestampFactory.
        /// </summary>
        public NetworkStatusMessage WithTimestamp()
        {
            return WithTimestamp(TimestampFactory.GetNextTimestamp());
        }

        /// <summary>
        /// An empty but non-null list still prints as "()".
        /// </summary>
        public override string ToString() =>
            "NES" + (IsRequest ? "-Q" : "-R") +
            (null == Contents
            ? string.Empty
            : ("(" + string.Join(", ", Contents) + ")"));
    }
}
