/*
 * Holds a mail message's format, folder, original content key and flags; the constructor defaults
 * these to MIME, INBOX and no flags, leaving the key null.
 */
using System;

namespace Communication.Interfaces.Mail {
	public class MailBoxFlags {
		public MailMessageFormat         Format;
		public MailBoxFolderName         FolderPath;
		public byte[]                    OriginalContentKey;
		public MailMessageFlags          Flags;

		public MailBoxFlags () {
			Flags      = MailMessageFlags.None;
			FolderPath = MailBoxFolderName.INBOX;
			Format     = MailMessageFormat.MIME;
		}
	}
}
