/*
 * Holds a folder's path, message count, flags and next UID value.
 */
namespace Communication.Interfaces.Mail {
	public class MailFolderStatus {
		public string               Path;
		public int                  MessageCount;
		public MailFolderFlags      Flags;
		public int                  UIDNext;
	}
}
