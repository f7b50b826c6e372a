/*
 * Holds a delete request's target folder and an erase flag.
 */
namespace Communication.Interfaces.Mail {
	public class MailDeleteParameters {
		public bool                  Erase;
		public MailBoxFolderName     Folder;
	}
}
