using System;
using System.Collections.Generic;
using Common;
using Serialization.MIME.Headers;

namespace Serialization.MIME
{
    /// <summary>
    /// Constructs <see cref="IMimeHeader"/> elements.
    /// </summary>
    public static class MimeHeaderFactory
    {
        /// <summary>
        /// Creates a <see cref="MessageIdentificationHeader"/> from a <paramref name="id"/> string.
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public static MessageIdentificationHeader CreateMailIdentificationHeader(string id)
        {
            // The id is quoted as an RFC 822 addr-spec before it is stored.
            return new MessageIdentificationHeader("Message-ID", id.Quote(Common.QuoteFormat.RFC822AddrSpec));
        }

        /// <summary>
        /// Creates a subject header from a string <paramref name="text"/>.
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        public static SubjectHeader CreateSubjectHeader(string text)
        {
            return new SubjectHeader(text);
        }

        /// <summary>
        /// Creates a "Received:" header element from the supplied parameters.
        /// </summary>
        /// <param name="hostname"></param>
        /// <param name="fromhost"></param>
        /// <param name="via"></param>
        /// <param name="id"></param>
        /// <param name="sender"></param>
        /// <param name="timestamp"></param>
        /// <param name="with"></param>
        /// <returns></returns>
        public static ReceivedHeader CreateReceivedHeader(string hostname = null, string fromhost = null, string via = null, string id = null, string sender = null, DateTime timestamp = default, params string [] with)
        {
            List<string> items = new List<string>();
            if (hostname != null)
                items.Add("by " + hostname);
            if (fromhost != null)
                items.Add("from " + fromhost);
            if (via != null)
                items.Add("via " + via);

            // with is never null when callers pass no values, since params then supplies an empty
            // array; passing null explicitly throws here.
            foreach (var w in with)
                items.Add("with " + w);

            if (id != null)
                items.Add("id " + id);
            if (sender != null)
                items.Add("for " + sender);

            // default(DateTime) stands for "no timestamp", so a real timestamp equal to it is left
            // out.
            if (timestamp != default)
                items.Add("; " + new Rfc822DateTimeConverter().FormatDateTime(timestamp));

            // Items are joined by single spaces in the order by, from, via, with, id, for, then
            // the date clause after ';'.
            return new ReceivedHeader("Received", items.ToSeparatorList(" "));
        }
    }
}
