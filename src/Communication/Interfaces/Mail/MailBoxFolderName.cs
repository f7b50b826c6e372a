using System;

namespace Communication.Interfaces.Mail {
	/// <summary>
	/// The name (path) of a mail folder.
	/// </summary>
	public sealed class MailBoxFolderName {
		public static readonly MailBoxFolderName INBOX = new MailBoxFolderName ("INBOX");

		public string Path { get; }

		public MailBoxFolderName (string path) {
			this.Path = path ?? throw new ArgumentNullException (nameof (path));
		}

		public override string ToString () => this.Path;
	}
}
