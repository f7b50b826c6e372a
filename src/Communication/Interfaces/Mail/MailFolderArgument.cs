/*
 * Holds a folder path, a pattern and a recursion flag.
 */
namespace Communication.Interfaces.Mail {
	public class MailFolderArgument {
		public string    FolderPath;
		public string    Pattern;
		public bool      Recurse;
	}
}
