using System;

namespace Communication.Interfaces.Mail {
	/// <summary>
	/// The attributes of a mail folder (RFC 3501 7.2.2).
	/// </summary>
	[Flags]
	public enum MailFolderFlags {
		None = 0,
	}
}
