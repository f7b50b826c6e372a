/*
 * Holds a lookup credential, and a mailbox's message count and total bytes.
 */
namespace Communication.Interfaces {
	public class MailBoxLookupParameters {
		public object Credential;
	}
}

namespace Communication.Interfaces.Mail {
	public class MailBoxSummary {
		public int   MessageCount;
		public long  TotalBytes;
	}
}
