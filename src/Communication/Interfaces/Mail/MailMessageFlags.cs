using System;

namespace Communication.Interfaces.Mail {
	/// <summary>
	/// The system flags of a mail message (RFC 3501 2.3.2).
	/// </summary>
	[Flags]
	public enum MailMessageFlags {
		None = 0,
	}
}
