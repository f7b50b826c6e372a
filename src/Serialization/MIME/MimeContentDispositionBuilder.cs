/*
 * Mail header names for message identity and threading, plus the kinds of content disposition a
 * part may have.
 */
namespace Serialization.MIME
{
    using System.Net.Mail;

    public static class MailHeaderNames
    {
        public const string MessageID = "Message-ID";

        public const string InReplyTo = "In-Reply-To";

        public const string References = "References";
    }
}

namespace Serialization.MIME.Headers
{
    public enum ContentDispositionKind
	{
		MainContent, 

		Attachment, 

		Inline,
	}
}
