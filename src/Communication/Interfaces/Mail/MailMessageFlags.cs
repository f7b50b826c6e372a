using System;

namespace Communication.Interfaces.Mail {
	/// <summary>
	/// The system flags of a mail message (RFC 3501 2.3.2).
	/// </summary>
	[Flags]
	public enum MailMessageFlags {
		None = 0,
		Seen = 1,
		Answered = 2,
		Flagged = 4,
		Deleted = 8,
		Draft = 16,
		Recent = 32,
	}
}
